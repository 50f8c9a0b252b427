/*
 * A provider that stores dumped messages into a mailbox, lists the ids it already holds, and takes
 * the flags of the restored messages keyed by the file name made from their UID (MailMessageFileUtils).
 */
using MailMigrator.Core.Entities;
using System.Collections.Specialized;

namespace MailMigrator.Core.Provider
{
    public interface IRestoreProvider : IProvider
    {
        void DoRestoreMessage(MailAccount mailAccount, MailMessage mailMessage);

        void ListMessageIds(MailAccount mailAccount, MessageIDList messageIds);

        void RegisterRestoredMessages(MailAccount mailAccount, StringDictionary flags);
    }
}
