/*
 * Builds a throwaway CommuniGate Pro directory tree under the temp folder, runs the backup tool
 * against it as a child process through Program.Run, and compares the dump it reads back with the
 * messages written here. Each test instance gets its own folder, which Dispose deletes, so tests
 * never share files. An account of the main domain and one of another domain are both backed up,
 * and messages of the top mailbox are expected with an empty folder name.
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
	// Backs a small CommuniGate Pro store up with MailMigrator.exe --backup --provider=communigate and
	// reads the dump back.
	public class CommuniGateProTests : IDisposable
	{
		/// <summary>
		/// A new GUID for each instance keeps parallel runs apart; the N format drops the hyphens.
		/// </summary>
		readonly string baseDir = Path.Combine(Path.GetTempPath(), "cgp-" + Guid.NewGuid().ToString("N"));

		/// <summary>
		/// Headers and body are joined with bare LF, and the asserts compare dump bodies byte for
		/// byte with these strings, so the backup is expected to keep line ends as stored.
		/// </summary>
		static string Message(string id, string body) => "Message-ID: <" + id + ">\nSubject: " + id + "\n\n" + body + "\n";

		public CommuniGateProTests()
		{
			// The main settings give the server's own domain: its accounts sit directly under
			// Accounts, while the other domain's account sits under Domains/<name>.
			Write("Settings/Main.settings", "{\n  QueuePath = \"C:\\\\Queue\\\\\";\n  DomainName = example.com;\n  ServerOSName = \"Linux\";\n  Limits = (1, 2);\n}\n");
			// Each mbox message begins with a From separator line, and the expected bodies leave
			// that line out.
			Write("Accounts/alice.macnt/INBOX.mbox", "From ???@??? Mon Jan 01 10:00:00 2024\n" + Message("a1@example.com", "first")
				+ "From ???@??? Mon Jan 01 11:00:00 2024\n" + Message("a2@example.com", "second"));
			Write("Accounts/alice.macnt/Archive.folder/2023.mbox", "From ???@??? Sun Dec 31 10:00:00 2023\n" + Message("a3@example.com", "old"));
			Write("Domains/other.org/bob.macnt/INBOX.mbox", "From ???@??? Mon Jan 01 12:00:00 2024\n" + Message("b1@other.org", "bob"));
		}

		public void Dispose() => Directory.Delete(baseDir, true);

		void Write(string path, string text)
		{
			string file = Path.Combine(baseDir, path);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, text);
		}

		/// <summary>
		/// The password is a dummy; the missing-account test swaps it for --debug, and its expected
		/// error text includes the exception type.
		/// </summary>
		Program Backup(string account, string extra = "--password=x") => Program.Run("MailMigrator.exe",
			new[] { "--backup", "--provider=communigate", "--account=" + account, extra, "--communigate-base-path=" + baseDir }, null);

		/// <summary>
		/// Flattens each message to folder and ASCII body so that a whole dump is checked with one
		/// Assert.Equal; ReadDump first fails the test unless the run exited with 0.
		/// </summary>
		static List<string> ReadDump(Program run) => run.ReadDump()
			.Select(m => m.GetFolderName("/") + "|" + Encoding.ASCII.GetString(m.BodyContent)).ToList();

		[Fact]
		public void BacksUpMailboxesOfMainAndOtherDomain()
		{
			Assert.Equal(new[] { "|" + Message("a1@example.com", "first"), "|" + Message("a2@example.com", "second"),
				"Archive/2023|" + Message("a3@example.com", "old") }, ReadDump(Backup("alice@example.com")));
			Assert.Equal(new[] { "|" + Message("b1@other.org", "bob") }, ReadDump(Backup("bob@other.org")));
		}

		[Fact]
		public void MissingAccountFails()
		{
			var run = Backup("carol@example.com", "--debug");
			Assert.Equal(1, run.ExitCode);
			Assert.Contains("MailMigratorAccountException: Mailbox carol@example.com path not found!", run.Error);
			// No dump bytes at all may reach standard output when the account folder is missing.
			Assert.Empty(run.OutputBytes);
		}

		[Fact]
		public void ParseCStringReadsHexEscapeOfTwoDigits()
		{
			// The expected result shows the hex escape, the three-digit escape and the escaped
			// quote each becoming a single character.
			Assert.Equal("AB\"C", MailMigrator.Providers.CommuniGatePro.CGParser.ParseCString("\\x41\\066\\\"C"));
		}
	}
}
