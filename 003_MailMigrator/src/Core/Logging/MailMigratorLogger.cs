/*
 * The log lines that providers write about the messages of a mailbox.
 */
using MailMigrator.Core.Entities;
using System;

namespace MailMigrator.Core.Logging
{
    public static class MailMigratorLogger
    {
        public static void LogMessageCount(int count, MailAccount account)
        {
            Logger.Info("{0} messages found in the mailbox {1}.", count, account.UserNameWithDomain);
        }

        /// <summary>
        /// The caller supplies number; the CommuniGate Pro provider passes its running count, which
        /// starts at 1 and carries on across all mailboxes of the account.
        /// </summary>
        public static void LogMessageBackupFailed(int number, MailAccount account, Exception ex)
        {
            // The full exception goes out only when debug is on. The error line below carries only
            // its message, so it is always written.
            Logger.Exception(ex);
            Logger.Error("Failed to back up message {0} of the mailbox {1}: {2}", number, account.UserNameWithDomain, ex.Message);
        }

        public static void LogDuplicateMessage(MailMessage message, MailAccount account)
        {
            Logger.Warning("Message {0} already exists in the mailbox {1} and was skipped.", message.UID, account.UserNameWithDomain);
        }
    }
}
