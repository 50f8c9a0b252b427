/*
 * Builds the backup provider named by the "provider" argument and rejects an unknown id with
 * CommandLineArgumentException. Parameters are copied from the command line before Start, so the
 * provider starts with its final settings.
 */
using MailMigrator.Core.Provider;
using MailMigrator.Providers;
using MailMigrator.Utils;

namespace MailMigrator.Detectors
{
    internal class CommandLineBackupProviderDetector : BaseCommandLineProviderDetector, IBackupProviderDetector
    {
        public CommandLineBackupProviderDetector(ICmdArgsParser argparser) : base(argparser)
        {
        }

        public IBackupProvider Detect()
        {
            IBackupProvider backupProvider = ProviderFactory.GetBackupProviderById(m_argParser.Get("provider"));
            if(null == backupProvider) {
                throw new CommandLineArgumentException("Invalid backup provider was specified");
            }
            SetProviderParameters(backupProvider);
            backupProvider.Start();
            return backupProvider;
        }
    }
}
