/*
 * Lets a detector take the mail provider from the hosting panel's registry settings. IsApplicable
 * and GetMailProviderString both read the mail server value from the registry. When that value is
 * missing, the detector steps aside. When a value is found, it is returned as the provider name,
 * and a subclass resolves it to a provider.
 */
using MailMigrator.Core.Logging;
using MailMigrator.Core.Provider;
using MailMigrator.Utils;

namespace MailMigrator.Detectors
{
    abstract internal class BasePleskProviderDetector : BaseProviderDetector
    {
        public BasePleskProviderDetector(ICmdArgsParser argparser) : base(argparser)
        {
        }

        public bool IsApplicable()
        {
            var mailServer = GetMailServer();
            if(null == mailServer) {
                Logger.Debug("Plesk is not installed on the server, or mail server is not set.");
                return false;
            }
            Logger.Debug("Plesk is installed on the server. Detect mail provider from registry.");
            return true;
        }

        protected string GetMailProviderString()
        {
            var mailServer = GetMailServer();
            Logger.Debug("Mail provider: {0}", mailServer);
            return mailServer;
        }

        private string GetMailServer()
        {
            const string PleskMailServerRegistryKey = @"SOFTWARE\PLESK\PSA Config\Config\Packages\mailserver";
            return RegistryUtils.GetRegistryValue(PleskMailServerRegistryKey, "");
        }
    }
}
