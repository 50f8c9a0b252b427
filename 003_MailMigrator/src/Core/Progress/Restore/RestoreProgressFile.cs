/*
 * Writes restore progress to a file as a single JSON line and replaces the whole file on every
 * report, so the file holds only the latest state. After SetRestored(5, 120) the file reads
 * {"current_restored_message_num":5,"restored_overall_messages_num":5,"restored_overall_messages_length":120}.
 * SetRestoreMessagesFinished keeps the totals and writes null for the current message.
 */
using Newtonsoft.Json;
using System.IO;

namespace MailMigrator.Core.Progress.Restore
{
    internal class RestoreProgressFile : RestoreProgress
    {
        public RestoreProgressFile(string filename)
        {
            m_filename = filename;
            m_item = new Item();
        }

        public override void SetRestored(int messageNum, int overallMessagesLength)
        {
            m_item.current_restored_message_num = messageNum;
            m_item.restored_overall_messages_num = messageNum;
            m_item.restored_overall_messages_length = overallMessagesLength;
            WriteProgressJson(m_item);
        }

        public override void SetRestoreMessagesFinished()
        {
            m_item.current_restored_message_num = null;
            WriteProgressJson(m_item);
        }

        private void WriteProgressJson(Item item)
        {
            // File.CreateText creates or truncates the file, and the using block flushes and
            // closes it before the next report.
            using(StreamWriter file = File.CreateText(m_filename)) {
                string itemJson = JsonConvert.SerializeObject(item);
                file.WriteLine(itemJson);
            }
        }

        private class Item
        {
            public Item()
            {
                current_restored_message_num = null;
                restored_overall_messages_num = 0;
                restored_overall_messages_length = 0;
            }

            public int? current_restored_message_num;
            public int restored_overall_messages_num;
            public int restored_overall_messages_length;
        }

        private string m_filename;
        private Item m_item;
    }
}
