/*
 * Serializes mail messages to standard output in the record layout DumpReader parses. Each record
 * holds a UTF-8 message id, a packed folder name, the flags as a 4-byte int, then the contents,
 * and each string or byte block is preceded by its 4-byte length. The three Dump methods differ
 * only in where the contents come from: a file streamed straight through, a string encoded as
 * UTF-8, or a byte array. When no message id is given, one is derived by hashing the contents
 * being written. Records follow each other with no separator, so one incomplete write misaligns
 * every later record for the reader.
 */
using MailMigrator.Core.Entities;
using MailMigrator.Core.Entities.Utils;
using MailMigrator.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MailMigrator.Core.Dumps
{
    public class DumpWriter : IDumpWriter
    {
        Stream outStream;

        public DumpWriter()
        {
            outStream = System.Console.OpenStandardOutput();
        }

        public void DumpFromFile(string messageId, string folder, IMAPFlags flags, string filename)
        {
            // write in binary format
            WriteString(GetMessageIdForFile(messageId, filename));
            WriteString(MailMessageFolderUtils.Pack(folder));
            WriteInt((int)flags);
            // The length comes from file metadata before the copy, and the int cast keeps the
            // prefix at the 4 bytes that ReadInt expects.
            long length = new FileInfo(filename).Length;
            WriteInt((int)length);
            // The file is copied through in a stream rather than via WriteBytes, so its contents
            // are not loaded into one array.
            WriteFileContents(filename);
        }

        public void DumpFromContents(string messageId, string folder, IMAPFlags flags, string contents)
        {
            // write in binary format
            WriteString(GetMessageId(messageId, contents));
            WriteString(MailMessageFolderUtils.Pack(folder));
            WriteInt((int)flags);
            // A string is written as its UTF-8 bytes, so the length prefix counts bytes, not
            // characters.
            WriteString(contents);
        }

        public void DumpFromContents(string messageId, string folder, IMAPFlags flags, byte[] contents)
        {
            // write in binary format
            WriteString(GetMessageId(messageId, contents));
            WriteString(MailMessageFolderUtils.Pack(folder));
            WriteInt((int)flags);
            WriteBytes(contents);
        }

        public void Close()
        {
            this.outStream.Close();
        }

        private void WriteInt(int value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            outStream.Write(bytes, 0, bytes.Length);
        }

        private void WriteString(string value)
        {
            if (value != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value);
                WriteInt(bytes.Length);
                outStream.Write(bytes, 0, bytes.Length);
            }
            else
            {
                // A null value is written as length 0 with no payload, which the reader decodes as
                // an empty string.
                WriteInt(0);
            }
        }

        private void WriteBytes(byte[] value)
        {
            if (value != null)
            {
                WriteInt(value.Length);
                outStream.Write(value, 0, value.Length);
            }
            else
            {
                WriteInt(0);
            }
        }

        private void WriteFileContents(string filename)
        {
            // FileShare.ReadWrite allows opening a file that another process still has open for
            // writing.
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.CopyTo(outStream);
            }
        }


        private string GetMessageId(string messageId, byte[] contents)
        {
            // Null and empty ids both fall back to a hash of the contents.
            if (messageId == null || messageId == "")
            {
                return HashUtils.CalculateHash(contents);
            }
            return messageId;
        }

        private string GetMessageId(string messageId, string contents)
        {
            if (messageId == null || messageId == "")
            {
                return HashUtils.CalculateHash(contents);
            }
            return messageId;
        }

        private string GetMessageIdForFile(string messageId, string filename)
        {
            if (messageId == null || messageId == "")
            {
                return HashUtils.CalculateHashForFile(filename);
            }
            return messageId;
        }
    }
}
