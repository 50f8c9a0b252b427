/*
 * A provider that writes the messages of a mailbox to a dump, skipping the ids already listed.
 */
using MailMigrator.Core.Dumps;
using MailMigrator.Core.Entities;

namespace MailMigrator.Core.Provider
{
    public interface IBackupProvider : IProvider
    {
        void DoBackupMessages(MailAccount mailAccount, IDumpWriter dumpWriter, MessageIDList excludeMessageIds);
    }
}
