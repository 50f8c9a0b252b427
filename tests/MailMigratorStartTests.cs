/*
 * Runs MailMigrator.exe against a real dovecot server that DovecotFixture starts once for the
 * whole class, covering IMAP backup and restore, POP3 backup, id listing, the stop mark and
 * command-line errors. The fixture writes its own config and user list into a temp folder, waits
 * for the IMAP greeting, and provides a small IMAP client that the tests use both to fill
 * mailboxes and to read them back. Each test works in its own accounts from the fixture's users
 * file, so tests sharing the one server do not see each other's mail.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
	// A dovecot (IMAP and POP3) on free loopback ports with maildirs in a temp folder, from tests/dovecot/dovecot.conf.in.
	public class DovecotFixture : IDisposable
	{
		/// <summary>
		/// A new folder for each fixture holds config, user list, maildirs, dumps and logs; Dispose
		/// deletes it.
		/// </summary>
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "dovecot-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Field initialisers run before the constructor body, so both ports are known when the
		/// config template is filled in.
		/// </summary>
		public readonly int ImapPort = FreePort(), Pop3Port = FreePort();
		readonly Process process;

		public DovecotFixture()
		{
			Directory.CreateDirectory(Path.Combine(Dir, "mail"));
			Process.Start("chmod", "-R 777 " + Dir).WaitForExit();
			// Every account gets password pw; only the full account carries a 1K storage quota,
			// which the over-quota restore test relies on.
			File.WriteAllText(Path.Combine(Dir, "users"), string.Concat(new[] { "src", "dst", "pop", "old", "new", "stop", "empty" }.Select(u => u + "@test.local:pw\n"))
				+ "full@test.local:pw::::::userdb_quota_rule=*:storage=1K\n");
			File.WriteAllText(Path.Combine(Dir, "dovecot.conf"), File.ReadAllText(Path.Combine(Program.Dir, "dovecot", "dovecot.conf.in"))
				.Replace("@DIR@", Dir).Replace("@IMAP_PORT@", ImapPort.ToString()).Replace("@POP3_PORT@", Pop3Port.ToString()));
			// -F keeps dovecot in the foreground, so this handle is the server itself and Dispose
			// can wait for it to end.
			process = Process.Start(new ProcessStartInfo("dovecot", "-F -c " + Path.Combine(Dir, "dovecot.conf")) { UseShellExecute = false });
			// Polls up to 100 times, 100 ms apart, about ten seconds in all, until a connection is
			// greeted with a line containing ready; refused connections while it starts are
			// ignored.
			for (int i = 0; i < 100; i++, System.Threading.Thread.Sleep(100)) {
				try {
					using (var client = new TcpClient("127.0.0.1", ImapPort))
					using (var reader = new StreamReader(client.GetStream()))
						if ((reader.ReadLine() ?? "").Contains("ready"))
							return;
				} catch (SocketException) {
				}
			}
			throw new TimeoutException("dovecot did not start: see " + Dir + "/dovecot.log");
		}

		static int FreePort()
		{
			// Binding port 0 lets the system pick a free loopback port, which is read back and
			// released so dovecot can bind it.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		// Logs in as USER@test.local and sends each command, LITERAL+ literals included; returns every reply line.
		public string Imap(string user, params string[] commands)
		{
			using (var client = new TcpClient("127.0.0.1", ImapPort))
			using (var stream = client.GetStream())
			using (var reader = new StreamReader(stream, Encoding.ASCII)) {
				var text = new StringBuilder();
				// Drops the server greeting before the first command.
				reader.ReadLine();
				// Login is tag t0, so the caller's commands are numbered from t1.
				var all = new[] { "LOGIN " + user + "@test.local pw" }.Concat(commands).ToArray();
				for (int i = 0; i < all.Length; i++) {
					// The whole command, literal included, goes in one write: a LITERAL+ literal
					// needs no continuation reply from the server first.
					byte[] bytes = Encoding.ASCII.GetBytes("t" + i + " " + all[i] + "\r\n");
					stream.Write(bytes, 0, bytes.Length);
					string line;
					do {
						line = reader.ReadLine();
						text.Append(line).Append('\n');
					} while (!line.StartsWith("t" + i + " "));
					// A tagged NO or BAD fails the test at once.
					Assert.StartsWith("t" + i + " OK", line);
				}
				return text.ToString();
			}
		}

		/// <summary>
		/// A fixed Date header and CRLF line ends make every copy of a subject's message identical,
		/// so restored mail can be compared byte for byte.
		/// </summary>
		public static string Message(string subject) => "Message-ID: <" + subject + "@test.local>\r\nDate: Sat, 01 Feb 2020 10:00:00 +0000\r\nSubject: " + subject + "\r\n\r\nBody of " + subject + "\r\n";

		public static string Append(string folder, string flags, string subject)
		{
			string message = Message(subject);
			// The {n+} literal must give the byte count; string Length equals it only while the
			// text is ASCII.
			return "APPEND " + folder + " (" + flags + ") \"01-Feb-2020 10:00:00 +0000\" {" + message.Length + "+}\r\n" + message;
		}

		public void Dispose()
		{
			// Asks dovecot to stop through the same config, then waits up to ten seconds for the
			// foreground process before deleting its folder.
			Process.Start("dovecot", "-c " + Path.Combine(Dir, "dovecot.conf") + " stop").WaitForExit();
			process.WaitForExit(10000);
			Directory.Delete(Dir, true);
		}
	}

	/// <summary>
	/// IClassFixture makes xUnit create one DovecotFixture for every test here and dispose it after
	/// the last one.
	/// </summary>
	public class MailMigratorStartTests : IClassFixture<DovecotFixture>
	{
		readonly DovecotFixture dovecot;

		public MailMigratorStartTests(DovecotFixture dovecot)
		{
			this.dovecot = dovecot;
		}

		Program Run(params string[] args) => Program.Run("MailMigrator.exe", args, null, Encoding.ASCII);

		/// <summary>
		/// POP3 runs go to the POP3 port and every other provider to the IMAP port; extra options
		/// follow the fixed ones.
		/// </summary>
		Program Run(string mode, string provider, string user, params string[] more) => Run(new[] {
			"--" + mode, "--provider=" + provider, "--host=127.0.0.1", "--port=" + (provider == "pop3" ? dovecot.Pop3Port : dovecot.ImapPort),
			"--account=" + user + "@test.local", "--password=pw" }.Concat(more).ToArray());

		string Temp(string name) => Path.Combine(dovecot.Dir, name);

		// What a folder holds, as the server shows it: flags, internal date and whole message of each.
		string Contents(string user, string folder) => Regex.Replace(dovecot.Imap(user, "EXAMINE " + folder, "FETCH 1:* (FLAGS INTERNALDATE BODY.PEEK[])"), @"^(?!\* \d+ FETCH|[^*t]).*\n|\\Recent ?", "", RegexOptions.Multiline);

		[Fact]
		public void BacksUpImapAndRestoresIntoAnotherAccount()
		{
			// Sub.Nested is two levels deep in dovecot's dot hierarchy, and the flags differ from
			// message to message, so the restore must carry each one over.
			dovecot.Imap("src", "CREATE Sub.Nested", DovecotFixture.Append("INBOX", "\\Seen", "one"),
				DovecotFixture.Append("Sub.Nested", "\\Flagged \\Answered", "two"), DovecotFixture.Append("Sub.Nested", "", "three"));
			var backup = Run("backup", "imap", "src");
			Assert.True(backup.ExitCode == 0, backup.Error);
			// The dump is the raw standard output, saved for the restore run.
			File.WriteAllBytes(Temp("src.dump"), backup.OutputBytes);

			var restore = Run("restore", "imap", "dst", "--dump=" + Temp("src.dump"), "--progress=" + Temp("progress.json"));
			Assert.True(restore.ExitCode == 0, restore.Error);

			// The nested folder must exist in the target account under the server's . delimiter.
			Assert.Contains("\".\" Sub.Nested\n", dovecot.Imap("dst", "LIST \"\" *"));
			foreach (string folder in new[] { "INBOX", "Sub.Nested" }) {
				Assert.Contains("Body of", Contents("src", folder));
				// Flags, internal date and full text must match message for message between the
				// two accounts.
				Assert.Equal(Contents("src", folder), Contents("dst", folder));
			}
			// After a finished restore the progress file shows no current message, three restored,
			// and the summed lengths of the three message texts.
			Assert.Equal("{\"current_restored_message_num\":null,\"restored_overall_messages_num\":3,\"restored_overall_messages_length\":"
				+ new[] { "one", "two", "three" }.Sum(m => DovecotFixture.Message(m).Length) + "}", File.ReadAllText(Temp("progress.json")).Trim());
		}

		[Fact]
		public void RestoresIntoInboxWhereTheFolderCannotBeCreatedAndFailsWhenTheServerRefusesAMessage()
		{
			// The server can't create "Bad/Name", and the last message is larger than the quota of full@test.local.
			dovecot.Imap("full", "CREATE Work");
			// Builds a dump by hand: id, folder, a four-byte zero, then the message text, written
			// with the string helper from the SmarterMail tests.
			using (var s = File.Create(Temp("full.dump")))
				foreach (var m in new[] { new[] { "first", "Work", "" }, new[] { "second", "Bad/Name", "" }, new[] { "big", "", new string('x', 2000) } }) {
					SmarterMailTests.WriteString(s, Encoding.ASCII.GetBytes("<" + m[0] + "@test.local>"));
					SmarterMailTests.WriteString(s, Encoding.ASCII.GetBytes(m[1]));
					s.Write(BitConverter.GetBytes(0), 0, 4);
					SmarterMailTests.WriteString(s, Encoding.ASCII.GetBytes(DovecotFixture.Message(m[0]) + m[2]));
				}
			var restore = Run("restore", "imap", "full", "--dump=" + Temp("full.dump"), "--timeout=10");
			// The refused message must end the restore with exit code 1, while the messages stored
			// before it stay in place.
			Assert.Equal(1, restore.ExitCode);
			Assert.Contains("NO [OVERQUOTA]", restore.Error);
			Assert.Contains("Body of first", Contents("full", "Work"));
			Assert.DoesNotContain("Body of second", Contents("full", "Work"));
			// The second message, whose folder could not be created, is expected in INBOX.
			Assert.Contains("Body of second", Contents("full", "INBOX"));
		}

		[Fact]
		public void BacksUpOnlyThePop3Inbox()
		{
			dovecot.Imap("pop", "CREATE Other", DovecotFixture.Append("INBOX", "", "inboxed"), DovecotFixture.Append("Other", "", "foldered"));
			var backup = Run("backup", "pop3", "pop");
			Assert.True(backup.ExitCode == 0, backup.Error);
			// Only INBOX may reach a POP3 backup, since POP3 sees only the inbox.
			Assert.Contains("Body of inboxed", backup.Output);
			Assert.DoesNotContain("foldered", backup.Output);
		}

		[Fact]
		public void ListsTargetIdsAndBacksUpOnlyTheOthers()
		{
			dovecot.Imap("old", DovecotFixture.Append("INBOX", "", "kept"), DovecotFixture.Append("INBOX", "", "moved"));
			dovecot.Imap("new", DovecotFixture.Append("INBOX", "", "moved"));
			var list = Run("list-ids", "imap", "new");
			Assert.True(list.ExitCode == 0, list.Error);
			Assert.Contains("moved@test.local", list.Output);
			// The output of list-ids is fed back unchanged as the exclusion file, so its format
			// must be what --exclude-ids reads.
			File.WriteAllText(Temp("ids"), list.Output);

			var backup = Run("backup", "imap", "old", "--exclude-ids=" + Temp("ids"));
			Assert.True(backup.ExitCode == 0, backup.Error);
			Assert.Contains("Body of kept", backup.Output);
			// The same Message-ID exists in the other account, so that message is left out of this
			// backup.
			Assert.DoesNotContain("Body of moved", backup.Output);
		}

		[Fact]
		public void RestoreStopsAtOnceWhenTheStopMarkExists()
		{
			dovecot.Imap("stop", DovecotFixture.Append("INBOX", "", "halted"));
			var backup = Run("backup", "imap", "stop");
			File.WriteAllBytes(Temp("stop.dump"), backup.OutputBytes);
			// An existing file is enough, even an empty one; it is there before the restore
			// starts.
			File.WriteAllText(Temp("stop.mark"), "");

			var restore = Run("restore", "imap", "empty", "--dump=" + Temp("stop.dump"), "--stop-mark=" + Temp("stop.mark"), "--progress=" + Temp("stop.json"));
			Assert.True(restore.ExitCode == 0, restore.Error);
			// Nothing is restored, yet the progress file is still written, with zero counts.
			Assert.Equal("{\"current_restored_message_num\":null,\"restored_overall_messages_num\":0,\"restored_overall_messages_length\":0}",
				File.ReadAllText(Temp("stop.json")).Trim());
			Assert.Contains("* 0 EXISTS", dovecot.Imap("empty", "EXAMINE INBOX"));
		}

		[Fact]
		public void PrintsUsageWithEveryProviderAndItsParameters()
		{
			// With no arguments the usage goes to standard output and the exit code is 0.
			var run = Run();
			Assert.Equal(0, run.ExitCode);
			Assert.Contains("--restore", run.Output);
			// Carriage returns are removed, so the expected layout matches with either line
			// ending.
			Assert.Contains("  smtp\n    --host=VALUE  Host to connect to", run.Output.Replace("\r", ""));
		}

		[Fact]
		public void RejectsAnUnknownProvider()
		{
			var run = Run("--backup", "--provider=nosuch", "--account=a@test.local");
			Assert.Equal(1, run.ExitCode);
			Assert.Contains("Invalid backup provider", run.Error);
		}
	}
}
