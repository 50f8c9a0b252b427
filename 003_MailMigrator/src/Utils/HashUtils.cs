/*
 * Message ids made from the content, for messages that have none: the SHA-1 of the bytes in hex.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MailMigrator.Utils
{
    public static class HashUtils
    {
        /// <summary>
        /// SHA-1 gives 20 bytes, so each id is 40 lowercase hex characters, and equal input always
        /// gives an equal id.
        /// </summary>
        public static string CalculateHash(byte[] data)
        {
            using (var sha = SHA1.Create())
            {
                return ToHex(sha.ComputeHash(data));
            }
        }

        /// <summary>
        /// The text is hashed as its UTF-8 bytes, so this matches CalculateHash on
        /// Encoding.UTF8.GetBytes(text).
        /// </summary>
        public static string CalculateHash(string text)
        {
            return CalculateHash(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// The file is read through the hash as a stream rather than loaded whole, and is closed
        /// after hashing.
        /// </summary>
        public static string CalculateHashForFile(string path)
        {
            using (var sha = SHA1.Create())
            using (var stream = File.OpenRead(path))
            {
                return ToHex(sha.ComputeHash(stream));
            }
        }

        private static string ToHex(byte[] hash)
        {
            // BitConverter writes bytes as "AB-01"; dropping the dashes and lowering the case
            // turns { 0xAB, 0x01 } into "ab01".
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }
}
