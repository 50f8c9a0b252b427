/*
 * One message of a dump: its raw bytes, packed folder and flags. The UID starts as the dump's
 * message id; a restore provider that names the stored message itself sets it.
 */
using MailMigrator.Core.Entities.Utils;
using MailMigrator.Core.Exceptions;
using MailMigrator.Utils;
using System;
using System.Globalization;

namespace MailMigrator.Core.Entities
{
    public class MailMessage
    {
        public MailMessage(string messageId, string folder, IMAPFlags flags, byte[] contents)
        {
            UID = messageId;
            m_folder = folder;
            m_flags = flags;
            BodyContent = contents;
        }

        public byte[] BodyContent { get; private set; }

        public string UID { get; set; }

        public bool HasUID
        {
            get { return !string.IsNullOrEmpty(UID); }
        }

        /// <summary>
        /// The folder path with its levels joined by delimiter; "" for INBOX or no folder.
        /// </summary>
        public string GetFolderName(string delimiter)
        {
            if (string.IsNullOrEmpty(m_folder) || string.Equals(m_folder, "INBOX", StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }
            return MailMessageFolderUtils.Unpack(m_folder, delimiter);
        }

        public string GetFlagsAsString()
        {
            return IMAPFlagsUtils.FlagsToString(m_flags);
        }

        /// <summary>
        /// The Date: header as an IMAP date-time, e.g. "17-Dec-2026 10:00:00 +0000".
        /// </summary>
        public string GetDate()
        {
            DateTimeOffset? date = RFC822Reader.ParseDate(new RFC822Reader(BodyContent).GetHeader("Date"));
            if (date == null)
            {
                throw new MailMigratorException("The message has no valid Date header");
            }
            string text = date.Value.ToString("dd-MMM-yyyy HH:mm:ss zzz", CultureInfo.InvariantCulture);
            return text.Remove(text.Length - 3, 1);
        }

        private string m_folder;
        private IMAPFlags m_flags;
    }
}
