/*
 * Receives restore progress after each message and once more when all messages are done.
 */
namespace MailMigrator.Core.Progress.Restore
{
    internal abstract class RestoreProgress
    {
        public abstract void SetRestored(int messageNum, int overallMessagesLength);

        public abstract void SetRestoreMessagesFinished();
    }
}
