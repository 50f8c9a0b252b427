/*
 * Supplies the factory's IMAP backup provider as a fallback detector: it is always applicable,
 * takes its parameters from the command line and is started before it is returned.
 */
using MailMigrator.Core.Provider;
using MailMigrator.Providers;
using MailMigrator.Utils;

namespace MailMigrator.Detectors
{
    internal class StaticIMAPBackupProviderDetector : BaseProviderDetector, IBackupProviderDetector
    {
        public StaticIMAPBackupProviderDetector(ICmdArgsParser argparser) : base(argparser)
        {
        }

        public IBackupProvider Detect()
        {
            IBackupProvider imapProvider = ProviderFactory.Provider_IMAP;
            SetProviderParameters(imapProvider);
            imapProvider.Start();
            return imapProvider;
        }

        public bool IsApplicable()
        {
            return true;
        }
    }
}
