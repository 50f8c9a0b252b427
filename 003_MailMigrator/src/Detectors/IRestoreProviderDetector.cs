/*
 * Picks a restore provider when it applies, and gives it set up and started.
 */
using MailMigrator.Core.Provider;

namespace MailMigrator.Detectors
{
    internal interface IRestoreProviderDetector
    {
        bool IsApplicable();

        IRestoreProvider Detect();
    }
}
