/*
 * Tests CryptoUtils.exe end to end: the test encrypts text itself, then sends the base64 cipher
 * text and the password as two lines of standard input. The right password must print the plain
 * text; a wrong one must leave standard output empty, write an error and exit with 1.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Tests
{
	public class CryptoUtilsTests
	{
		// Encrypts the way CryptoUtils.Decrypt expects: Rijndael, key and IV from PasswordDeriveBytes
		// with the password length as salt, UTF-16 plain text, base64.
		static string Encrypt(string plain, string password)
		{
			// Key and IV come from one PasswordDeriveBytes stream, so taking 32 bytes and then 16
			// matters; the other order would give different bytes.
			var key = new PasswordDeriveBytes(password, Encoding.ASCII.GetBytes(password.Length.ToString()));
			using (var enc = new RijndaelManaged().CreateEncryptor(key.GetBytes(32), key.GetBytes(16))) {
				byte[] data = Encoding.Unicode.GetBytes(plain);
				return Convert.ToBase64String(enc.TransformFinalBlock(data, 0, data.Length));
			}
		}

		[Fact]
		public void DecryptsStandardInputToPlainText()
		{
			// Non-ASCII text checks that the UTF-16 plain text survives and that output read as
			// UTF-8 matches.
			var run = Program.Run("CryptoUtils.exe", new string[0], Encrypt("Grüße, 世界", "s3cret") + "\ns3cret\n", Encoding.UTF8);
			Assert.True(run.ExitCode == 0, run.Error);
			Assert.Equal("Grüße, 世界", run.Output.TrimEnd('\r', '\n'));
		}

		[Fact]
		public void WrongPasswordPrintsNothingAndFails()
		{
			var run = Program.Run("CryptoUtils.exe", new string[0], Encrypt("hello", "right") + "\nwrong\n", Encoding.UTF8);
			Assert.Equal(1, run.ExitCode);
			Assert.NotEqual("", run.Error);
			Assert.Equal("", run.Output);
		}
	}
}
