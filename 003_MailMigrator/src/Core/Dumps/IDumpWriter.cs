/*
 * Where backup providers write messages: one record per message with its id, folder, flags and
 * bytes. An empty id is replaced by a hash of the content.
 */
using MailMigrator.Core.Entities;

namespace MailMigrator.Core.Dumps
{
    public interface IDumpWriter
    {
        void DumpFromFile(string messageId, string folder, IMAPFlags flags, string filename);

        void DumpFromContents(string messageId, string folder, IMAPFlags flags, string contents);

        void DumpFromContents(string messageId, string folder, IMAPFlags flags, byte[] contents);
    }
}
