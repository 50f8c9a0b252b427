/*
 * Shared base for detectors that copies command-line arguments into a provider's parameters.
 */
using MailMigrator.Core.Logging;
using MailMigrator.Core.Provider;
using MailMigrator.Utils;

namespace MailMigrator.Detectors
{
    internal class BaseProviderDetector
    {
        public BaseProviderDetector(ICmdArgsParser argparser)
        {
            m_argParser = argparser;
        }

        /// <summary>
        /// Copies each command-line argument whose name matches a parameter the provider declares
        /// and skips all other arguments; parameters marked HideLog are logged without their value.
        /// Detectors call this before Start.
        /// </summary>
        protected void SetProviderParameters(IProvider provider)
        {
            ProviderParameters parameters = provider.GetParameters();
            foreach(string parameterName in m_argParser.GetNames()) {
                if(parameters.HasParameter(parameterName)) {
                    string parameterValue = m_argParser.Get(parameterName);

                    if(false == parameters.GetParameterHideLog(parameterName)) {
                        Logger.Debug("Provider parameter '{0}' has value '{1}'", parameterName, parameterValue);
                    } else {
                        Logger.Debug("Provider parameter '{0}' was specified", parameterName);
                    }

                    parameters.SetParameterValue(parameterName, parameterValue);
                }
            }
        }

        protected ICmdArgsParser m_argParser;
    }
}
