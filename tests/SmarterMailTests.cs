/*
 * Runs the program end to end with the smartermail provider against a throwaway install in a temp
 * folder. The constructor copies MailStore.dll into install/Service and writes a domains.txt that
 * maps example.com to a domain folder. It also writes a registry key whose InstallPath value
 * points at the install, and passes the registry root through the environment. The first test
 * restores a binary dump, lists ids, backs up, and backs up again with one id excluded. The second
 * checks that a domain absent from domains.txt fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MailMigrator.Core.Entities;
using Xunit;

namespace Tests
{
	// Restores into and backs up from the MailStore.dll stand-in (stubs/MailStore), laid out as an install
	// folder that a registry folder given by MONO_REGISTRY_PATH points at.
	public class SmarterMailTests : IDisposable
	{
		readonly string baseDir = Path.Combine(Path.GetTempPath(), "sm-" + Guid.NewGuid().ToString("N"));
		readonly Dictionary<string, string> env = new Dictionary<string, string>();

		/// <summary>
		/// Builds a minimal message with CRLF line endings, using the id as both Message-ID and
		/// Subject; backups are compared against this exact text.
		/// </summary>
		static string Message(string id, string body) => "Message-ID: <" + id + ">\r\nSubject: " + id + "\r\nDate: Mon, 1 Jan 2024 10:00:00 +0000\r\n\r\n" + body + "\r\n";

		public SmarterMailTests()
		{
			string service = Path.Combine(baseDir, "install", "Service");
			Directory.CreateDirectory(service);
			File.Copy(Path.Combine(Program.Dir, "MailStore", "MailStore.dll"), Path.Combine(service, "MailStore.dll"));
			File.WriteAllText(Path.Combine(service, "domains.txt"), "example.com=" + Path.Combine(baseDir, "domains", "example.com") + "\n");
			string key = Path.Combine(baseDir, "registry", "LocalMachine", "software", "smartertools", "smartermail");
			Directory.CreateDirectory(key);
			// Escape keeps the values.xml well-formed when the temp path contains XML special
			// characters.
			File.WriteAllText(Path.Combine(key, "values.xml"), "<values>\n<value name=\"InstallPath\"\ntype=\"string\">"
				+ System.Security.SecurityElement.Escape(Path.Combine(baseDir, "install")) + "</value>\n</values>\n");
			env["MONO_REGISTRY_PATH"] = Path.Combine(baseDir, "registry");
		}

		public void Dispose() => Directory.Delete(baseDir, true);

		Program Run(string job, string account, params string[] more) => Program.Run("MailMigrator.exe",
			new[] { job, "--provider=smartermail", "--account=" + account, "--password=x" }.Concat(more).ToArray(), null, null, env);

		internal static void WriteString(Stream s, byte[] bytes)
		{
			s.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
			s.Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Flattens each message to "UID|folder|flags|body" so a whole record is checked with one
		/// string comparison.
		/// </summary>
		static List<string> ReadDump(Program run) => run.ReadDump()
			.Select(m => m.UID + "|" + m.GetFolderName("/") + "|" + m.GetFlagsAsString() + "|" + Encoding.UTF8.GetString(m.BodyContent)).ToList();

		[Fact]
		public void RestoresDumpAndBacksItUpAgain()
		{
			string dump = Path.Combine(baseDir, "dump");
			using (var s = File.Create(dump)) {
				// id, packed folder, flags (int), contents
				foreach (var m in new[] { new object[] { "<a1@example.com>", "", IMAPFlags.None, Message("a1@example.com", "first") },
					new object[] { "<a2@example.com>", "Work<?FolderDelimiter?>Projects", IMAPFlags.Seen | IMAPFlags.Flagged, Message("a2@example.com", "zweite Grüße") } }) {
					WriteString(s, Encoding.UTF8.GetBytes((string)m[0]));
					WriteString(s, Encoding.UTF8.GetBytes((string)m[1]));
					// Flags are written as a raw 4-byte int.
					s.Write(BitConverter.GetBytes((int)(IMAPFlags)m[2]), 0, 4);
					WriteString(s, Encoding.UTF8.GetBytes((string)m[3]));
				}
			}
			var restore = Run("--restore", "jo@example.com", "--dump=" + dump);
			// Passing Error as the message shows the program's stderr when the assertion fails.
			Assert.True(restore.ExitCode == 0, restore.Error);

			var ids = Run("--list-ids", "jo@example.com");
			// Ids are stored with angle brackets but listed bare; sorting makes the check
			// independent of listing order.
			Assert.Equal(new[] { "a1@example.com", "a2@example.com" }, ids.Output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(x => x));
			// The backup names the first folder "Inbox", which GetFolderName gives as "".
			Assert.Equal(new[] { "a1@example.com|||" + Message("a1@example.com", "first"),
				"a2@example.com|Work/Projects|\\Seen \\Flagged|" + Message("a2@example.com", "zweite Grüße") }, ReadDump(Run("--backup", "jo@example.com")));

			// The exclude file holds one id per line, so a1 is dropped from the next backup.
			File.WriteAllText(Path.Combine(baseDir, "exclude"), "a1@example.com\n");
			Assert.Equal(new[] { "a2@example.com|Work/Projects|\\Seen \\Flagged|" + Message("a2@example.com", "zweite Grüße") },
				ReadDump(Run("--backup", "jo@example.com", "--exclude-ids=" + Path.Combine(baseDir, "exclude"))));
		}

		[Fact]
		public void MailboxOfDomainNotInDomainListFails()
		{
			// other.org has no line in domains.txt, so the run exits with code 1.
			var run = Run("--backup", "jo@other.org");
			Assert.Equal(1, run.ExitCode);
			Assert.Contains("Cannot find domain folder for domain 'other.org'!", run.Error);
		}
	}
}
