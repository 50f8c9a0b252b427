/*
 * Builds the restore provider named by the "provider" argument and rejects an unknown id with
 * CommandLineArgumentException. Parameters are copied from the command line before Start, so the
 * provider starts with its final settings.
 */
using MailMigrator.Core.Provider;
using MailMigrator.Providers;
using MailMigrator.Utils;

namespace MailMigrator.Detectors
{
    internal class CommandLineRestoreProviderDetector : BaseCommandLineProviderDetector, IRestoreProviderDetector
    {
        public CommandLineRestoreProviderDetector(ICmdArgsParser argparser) : base(argparser)
        {
        }

        public IRestoreProvider Detect()
        {
            IRestoreProvider restoreProvider = ProviderFactory.GetRestoreProviderById(m_argParser.Get("provider"));
            if(null == restoreProvider) {
                throw new CommandLineArgumentException("Invalid restore provider was specified");
            }
            SetProviderParameters(restoreProvider);
            restoreProvider.Start();
            return restoreProvider;
        }
    }
}
