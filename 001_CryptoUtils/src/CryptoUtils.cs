/*
 * Reads a Base64 ciphertext and a password from standard input, decrypts it with Rijndael using a
 * key and IV derived from the password, and prints the UTF-16 plaintext. Main passes both lines to
 * Decrypt, which decodes the Base64 and streams the bytes through the decryptor. Any exception
 * becomes a message on standard error and exit code 1.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;

namespace CryptoUtils
{
    public class CryptoUtils
    {
        public static string Decrypt(string EncryptedData, string Password)
        {
            RijndaelManaged RijndaelCipher = new RijndaelManaged();

            byte[] EncryptedDataBytes =
                Convert.FromBase64String(EncryptedData);

            // The salt is the password's length written as ASCII digits, so a six-character
            // password gets the single byte for "6".
            byte[] Salt = Encoding.ASCII.GetBytes(Password.Length.ToString());
            // The key is taken before the IV because successive GetBytes calls continue one
            // derived stream; swapping the 32- and 16-byte calls would change both values.
            PasswordDeriveBytes SecretKey = new PasswordDeriveBytes(Password, Salt);

            // Create a decryptor from the existing SecretKey bytes.
            ICryptoTransform Decryptor = RijndaelCipher.CreateDecryptor(
                                                        SecretKey.GetBytes(32),
                                                        SecretKey.GetBytes(16)
                                                    );

            MemoryStream memoryStream = new MemoryStream(EncryptedDataBytes);

            try
            {
                CryptoStream cryptoStream = new CryptoStream(
                    memoryStream, Decryptor, CryptoStreamMode.Read);

                try
                {
                    // Decrypted output is never longer than the ciphertext, so this buffer is
                    // large enough.
                    byte[] PlainTextBytes = new byte[EncryptedDataBytes.Length];

                    int DecryptedByteCount = cryptoStream.Read(
                        PlainTextBytes,
                        0,
                        PlainTextBytes.Length
                    );

                    // The bytes are decoded as UTF-16 little-endian, and only the
                    // DecryptedByteCount bytes that were filled are used.
                    return Encoding.Unicode.GetString(
                        PlainTextBytes,
                        0,
                        DecryptedByteCount
                    );
                }
                finally
                {
                    cryptoStream.Close();
                }
            }
            finally
            {
                memoryStream.Close();
            }
        }

        public static void Main()
        {
            string EncryptedData = Console.ReadLine();
            string Password = Console.ReadLine();

            try
            {
                Console.WriteLine(Decrypt(EncryptedData, Password));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Environment.ExitCode = 1;
            }
        }
    }
}
