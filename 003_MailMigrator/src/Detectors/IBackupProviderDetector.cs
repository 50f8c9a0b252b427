/*
 * Picks a backup provider when it applies, and gives it set up and started.
 */
using MailMigrator.Core.Provider;

namespace MailMigrator.Detectors
{
    internal interface IBackupProviderDetector
    {
        bool IsApplicable();

        IBackupProvider Detect();
    }
}
