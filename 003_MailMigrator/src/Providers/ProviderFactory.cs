using MailMigrator.Core.Provider;
using MailMigrator.Providers.CommuniGatePro;
using MailMigrator.Providers.hMail3;
using MailMigrator.Providers.hMail4;
using MailMigrator.Providers.IMail;
using MailMigrator.Providers.MailEnable;
using MailMigrator.Providers.MDaemon;
using MailMigrator.Providers.Merak;
using MailMigrator.Providers.SmarterMail;
using MailMigrator.Providers.TCP;
using System;

namespace MailMigrator.Providers
{
    /// <summary>
    /// Class for when any backup/restore logic is ran. Limits circular dependencies by being a central hub
    /// for this instead of being done within the logic, which would then branch into other providers that
    /// utilise that same logic.
    /// </summary>
    internal class ProviderFactory
    {
        #region "General singleton representations of providers"
        /// <summary>
        /// These fields must stay declared above the three arrays below, because static
        /// initializers run in textual order; moved below, the arrays would be filled with nulls.
        /// Each provider is one shared instance that also appears in the arrays.
        /// </summary>
        public static CommuniGateProProvider Provider_CommuniGatePro = new CommuniGateProProvider();
        public static hMail3Provider Provider_hMail3 = new hMail3Provider();
        public static hMail4Provider Provider_hMail4 = new hMail4Provider();
        public static IMailProvider Provider_IMail = new IMailProvider();
        public static MailEnableProvider Provider_MailEnable = new MailEnableProvider();
        public static MDaemonProvider Provider_MDaemon = new MDaemonProvider();
        public static MerakProvider Provider_Merak = new MerakProvider();
        public static SmarterMailProvider Provider_SmarterMail = new SmarterMailProvider();
        public static IMAPProvider Provider_IMAP = new IMAPProvider();
        public static POP3Provider Provider_POP3 = new POP3Provider();
        public static SMTPProvider Provider_SMTP = new SMTPProvider();
        #endregion

        /// <summary>
        /// All backup providers which can be used (NOT a comprehensive list of all providers)
        /// </summary>
        private static IBackupProvider[] m_backupProviders = new IBackupProvider[]
        {
            Provider_CommuniGatePro,
            Provider_hMail3,
            Provider_hMail4,
            Provider_IMail,
            Provider_MailEnable,
            Provider_MDaemon,
            Provider_Merak,
            Provider_SmarterMail,
            Provider_IMAP,
            Provider_POP3
        };

        /// <summary>
        /// All restore providers which can be used (NOT a comprehensive list of all providers)
        /// </summary>
        private static IRestoreProvider[] m_restoreProviders = new IRestoreProvider[]
        {
            Provider_MailEnable,
            Provider_Merak,
            Provider_SmarterMail,
            Provider_IMAP,
            Provider_SMTP
        };

        /// <summary>
        /// All providers which can be used in the software.
        /// </summary>
        private static IProvider[] m_allProviders = new IProvider[]
        {
            Provider_CommuniGatePro,
            Provider_hMail3,
            Provider_hMail4,
            Provider_IMail,
            Provider_MailEnable,
            Provider_MDaemon,
            Provider_Merak,
            Provider_SmarterMail,
            Provider_IMAP,
            Provider_POP3,
            Provider_SMTP
        };

        #region " Get Providers by various options "

        /// <summary>
        /// Gets a single "IRestoreProvider" found in the "m_restoreProviders" variable, via the provider ID.
        /// </summary>
        /// <param name="id">Provider ID</param>
        /// <returns>IRestoreProvider if it can be found, or null if it cannot.</returns>
        public static IRestoreProvider GetRestoreProviderById(string id)
        {
            foreach (IRestoreProvider provider in m_restoreProviders)
            {
                // String == compares ordinally and case-sensitively, so "IMAP" and "imap" are
                // different ids. The first provider in array order whose id matches wins, so a
                // duplicate id later in the array is never returned.
                if (provider.GetProviderId() == id)
                {
                    return provider;
                }
            }
            // Null means the id is not among the restore providers, including ids that exist only
            // as backup providers. Callers must check for it.
            return null;
        }

        /// <summary>
        /// Gets a single "IBackupProvider" found in the "m_backupProviders" variable, via the provider ID.
        /// </summary>
        /// <param name="id">Provider ID</param>
        /// <returns>IBackupProvider if it can be found, or null if it cannot.</returns>
        public static IBackupProvider GetBackupProviderById(string id)
        {
            foreach(IBackupProvider provider in m_backupProviders)
            {
                // The first match in array order wins, case-sensitively. Only the ten
                // backup-capable providers are searched, so an SMTP id falls through to null here.
                if(provider.GetProviderId() == id)
                {
                    return provider;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns an array of all "IBackupProvider" providers currently stored in this class.
        /// </summary>
        /// <returns>"IBackupProvider[]" Array</returns>
        public static IBackupProvider[] GetAllBackupProviders()
        {
            // This returns the stored array itself, not a copy, so a caller that writes to an
            // element changes what every later lookup and listing sees.
            return m_backupProviders;
        }

        /// <summary>
        /// Returns an array of all "IRestoreProvider" providers currently stored in this class.
        /// </summary>
        /// <returns>"IRestoreProvider[]" Array</returns>
        public static IRestoreProvider[] GetAllRestoreProviders()
        {
            // The stored array is returned, not a copy, so writes to it reach the shared registry.
            return m_restoreProviders;
        }

        /// <summary>
        /// Returns an array of all "IProvider" providers currently stored in this class.
        /// </summary>
        /// <returns>"IProvider[]" Array</returns>
        public static IProvider[] GetAllProviders()
        {
            // The stored array is returned, not a copy. Each provider appears once here even if it
            // also sits in the backup or restore list.
            return m_allProviders;
        }


        #endregion
    }
}
