/*
 * Base for providers: Start and Shutdown do nothing unless overridden, and GetParameters returns
 * one parameter set per instance, empty by default.
 */
namespace MailMigrator.Core.Provider
{
    public abstract class BaseProvider
    {
        public virtual void Start()
        {
        }

        public virtual void Shutdown()
        {
        }

        public virtual ProviderParameters GetParameters()
        {
            return m_parameters;
        }

        private ProviderParameters m_parameters = new ProviderParameters();
    }
}
