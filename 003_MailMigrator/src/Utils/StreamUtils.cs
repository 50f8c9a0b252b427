/*
 * Reads a fixed number of bytes from a stream, or fails with EndOfStreamException when it ends first.
 */
using System.IO;

namespace MailMigrator.Utils
{
    public static class StreamUtils
    {
        public static byte[] ReadExactly(this Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }
                offset += read;
            }
            return buffer;
        }
    }
}
