/*
 * A mail server the migrator reads from or writes to, named by its id and set up by its parameters
 * before Start.
 */
namespace MailMigrator.Core.Provider
{
    public interface IProvider
    {
        string GetProviderId();

        void Start();

        void Shutdown();

        ProviderParameters GetParameters();
    }
}
