/*
 * Resolves the mail server named in the hosting panel's registry settings to a restore provider,
 * and starts it with the command-line parameters as the command-line detectors do.
 */
using MailMigrator.Core.Provider;
using MailMigrator.Providers;
using MailMigrator.Utils;

namespace MailMigrator.Detectors
{
    internal class PleskRestoreProviderDetector : BasePleskProviderDetector, IRestoreProviderDetector
    {
        public PleskRestoreProviderDetector(ICmdArgsParser argparser) : base(argparser)
        {
        }

        public IRestoreProvider Detect()
        {
            string mailServer = GetMailProviderString();
            IRestoreProvider restoreProvider = ProviderFactory.GetRestoreProviderById(mailServer);
            if(null == restoreProvider) {
                throw new CommandLineArgumentException(string.Format("No restore provider for the mail server '{0}'", mailServer));
            }
            SetProviderParameters(restoreProvider);
            restoreProvider.Start();
            return restoreProvider;
        }
    }
}
