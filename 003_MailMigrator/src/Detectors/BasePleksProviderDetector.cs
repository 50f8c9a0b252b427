/*
 * Decides whether a Plesk mail provider is configured by reading the MAIL_PROVIDERW_DLL value
 * under the Plesk registry key. It also gives subclasses the lowercased file name of that DLL to
 * identify the provider.
 */
using MailMigrator.Core.Logging;
using MailMigrator.Utils;
using System;
using System.IO;
using System.Linq;

namespace MailMigrator.Detectors
{
    abstract class BasePleksProviderDetector
    {
        public bool IsApplicable()
        {
            string mailProviderDLL = GetMailProviderDLL();

            if (mailProviderDLL == null)
            {
                Logger.Debug("Plesk is not installed on the server, or mail provider DLL is not set.");
                return false;
            }

            Logger.Debug("Plesk is installed on the server. Detect mail provider from registry.");

            return true;
        }

        protected string GetMailProviderString()
        {
            // The registry is read again here rather than cached, so this is meant for use after
            // IsApplicable returned true, because a null path makes ToLower throw.
            string mailProviderDLL = GetMailProviderDLL();

            // find the mail provider (e.g qmail)
            mailProviderDLL = Path.GetFileName(mailProviderDLL).ToLower();

            Logger.Debug("Plesk mail provider DLL: {0}", mailProviderDLL);

            return mailProviderDLL;
        }

        private string GetMailProviderDLL()
        {
            return RegistryUtils.GetRegistryValue(@"SOFTWARE\PLESK\PSA Config\Config", "MAIL_PROVIDERW_DLL");
        }
    }
}
