/*
 * Reads message records back from a dump, taken from standard input or from a named file,
 * returning one record per ReadMessage call. Each record holds a length-prefixed UTF-8 message id,
 * a length-prefixed folder, a 4-byte flags value and length-prefixed contents, with integers
 * decoded by BitConverter. An end of input at a record boundary yields null, while an end before
 * the contents raises EndOfStreamException.
 */
using MailMigrator.Core.Entities;
using MailMigrator.Utils;
using System;
using System.IO;
using System.Text;

namespace MailMigrator.Core.Dumps
{
    class DumpReader
    {
        Stream inStream;

        public DumpReader()
        {
            inStream = System.Console.OpenStandardInput();
        }

        public DumpReader(string filename)
        {
            inStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        public MailMessage ReadMessage()
        {
            string messageId = ReadString();
            // A null id marks a clean end of the dump at a record boundary.
            if (messageId == null)
            {
                return null;
            }

            string folder = ReadString();
            int flagsValue = ReadInt();
            byte[] contents = ReadBytes();
            if (contents == null)
            {
                throw new EndOfStreamException("The dump ends in the middle of a message.");
            }

            return new MailMessage(messageId, folder, (IMAPFlags)flagsValue, contents);
        }

        public void Close()
        {
            this.inStream.Close();
        }

        private int ReadInt()
        {
            try
            {
                var bytes = this.inStream.ReadExactly(4);
                return BitConverter.ToInt32(bytes, 0);
            }
            catch (EndOfStreamException)
            {
                // -1 is the end-of-input sentinel that ReadString and ReadBytes turn into null.
                return -1;
            }
        }

        private string ReadString()
        {
            int length = ReadInt();
            if (length == -1)
            {
                return null;
            }

            // A zero length yields an empty string rather than null, so only the end of input
            // produces null.
            var bytes = this.inStream.ReadExactly(length);
            return Encoding.UTF8.GetString(bytes, 0, length);
        }

        private byte[] ReadBytes()
        {
            int length = ReadInt();
            if (length == -1)
            {
                return null;
            }
            return this.inStream.ReadExactly(length);
        }
    }
}
