/*
 * Message ids: the Message-ID header in one normal form (trimmed, without its angle brackets), so
 * that the same message gives the same id from every provider; null when there is none.
 */
using MailMigrator.Utils;
using System.IO;
using System.Text;

namespace MailMigrator.Core.Entities.Utils
{
    public static class MailMessageUtils
    {
        public static string GetNormalizedMessageID(byte[] contents)
        {
            return NormalizeMessageID(new RFC822Reader(contents).GetHeader("Message-ID"));
        }

        public static string GetNormalizedMessageID(string contents)
        {
            return GetNormalizedMessageID(Encoding.UTF8.GetBytes(contents));
        }

        public static string GetNormalizedMessageIDFromFile(string path)
        {
            return GetNormalizedMessageID(File.ReadAllBytes(path));
        }

        /// <summary>
        /// " &lt;abc@host&gt; " and "abc@host" both give "abc@host"; null or blank gives null.
        /// </summary>
        public static string NormalizeMessageID(string messageId)
        {
            if (messageId == null)
            {
                return null;
            }
            messageId = messageId.Trim();
            int start = messageId.IndexOf('<');
            int end = messageId.IndexOf('>', start + 1);
            if (start >= 0 && end > start)
            {
                messageId = messageId.Substring(start + 1, end - start - 1).Trim();
            }
            return messageId == "" ? null : messageId;
        }

        /// <summary>
        /// The file name without folder and extension, in lower case: "box/ABC.mai" gives "abc".
        /// </summary>
        public static string NormalizeFilename(string path)
        {
            return Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
        }
    }
}
