/*
 * Progress sink that ignores every report, for runs that have no progress file.
 */
namespace MailMigrator.Core.Progress.Restore
{
    internal class RestoreProgressEmpty : RestoreProgress
    {
        public override void SetRestored(int messageNum, int overallMessagesLength)
        {
            // Do nothing
        }

        public override void SetRestoreMessagesFinished()
        {
            // Do nothing
        }
    }
}
