using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MailMigrator.Core.Entities;
using Xunit;

namespace Tests
{
	// IMail backup under Mono: a registry folder (MONO_REGISTRY_PATH) and a mailbox tree made here;
	// MONO_IOMAP=all lets the user folder TopDir + "users\bob" be found.
	public class IMailTests : IDisposable
	{
		readonly string root = Path.Combine(Path.GetTempPath(), "imail-" + Guid.NewGuid().ToString("N"));

		public IMailTests()
		{
			// Mono keeps each key as a lower-case folder with its values in values.xml.
			Key(@"SOFTWARE\Ipswitch\IMail\Global", "<value name=\"Version\" type=\"string\">10.0.1</value>");
			Key(@"SOFTWARE\Ipswitch\IMail\Domains\example.com", "<value name=\"Flags\" type=\"int\">65536</value>" +
				"<value name=\"TopDir\" type=\"string\">" + Path.Combine(root, "example.com") + "</value>");
			string user = Path.Combine(root, "example.com", "users", "bob");
			Mailbox(Path.Combine(user, "main.mbx"), new[] { 1, 0 }, "one", "two");
			Mailbox(Path.Combine(user, "Archive", "main.mbx"), new[] { 2 }, "three");
		}

		public void Dispose() => Directory.Delete(root, true);

		void Key(string key, string values)
		{
			string dir = Path.Combine(root, "reg", "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'));
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "values.xml"), "<values>" + values + "</values>");
		}

		// The .mbx holds the messages back to back; the .uid a record count, then one 64-byte record
		// (version 10) per message: offset at 4, UID at 8, flag bits at 20.
		static void Mailbox(string mbx, int[] flags, params string[] subjects)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(mbx));
			var messages = new MemoryStream();
			var index = new MemoryStream();
			index.Write(BitConverter.GetBytes(subjects.Length), 0, 4);
			for (int i = 0; i < subjects.Length; i++) {
				var record = new byte[64];
				BitConverter.GetBytes((int)messages.Length).CopyTo(record, 4);
				BitConverter.GetBytes(i + 1).CopyTo(record, 8);
				BitConverter.GetBytes(flags[i]).CopyTo(record, 20);
				index.Write(record, 0, record.Length);
				byte[] message = Encoding.ASCII.GetBytes(Message(subjects[i]));
				messages.Write(message, 0, message.Length);
			}
			File.WriteAllBytes(mbx, messages.ToArray());
			File.WriteAllBytes(Path.ChangeExtension(mbx, ".uid"), index.ToArray());
		}

		static string Message(string subject) => $"Message-ID: <{subject}@example.com>\r\nSubject: {subject}\r\n\r\nbody\r\n";

		List<MailMessage> Backup(string account)
		{
			var run = Program.Run("MailMigrator.exe", new[] { "--backup", "--provider=imail", "--account=" + account, "--password=secret" }, null,
				env: new Dictionary<string, string> { ["MONO_REGISTRY_PATH"] = Path.Combine(root, "reg"), ["MONO_IOMAP"] = "all" });
			return run.ReadDump();
		}

		[Fact]
		public void BacksUpInboxAndSubFolderWithFlags()
		{
			var got = Backup("bob@example.com").Select(m => m.GetFolderName("/") + "|" + m.GetFlagsAsString() + "|" + Encoding.ASCII.GetString(m.BodyContent));
			Assert.Equal(new[] { "|\\Seen|" + Message("one"), "||" + Message("two"), "Archive|\\Answered|" + Message("three") }, got);
		}

		[Fact]
		public void DomainWithoutRegistryKeyGivesEmptyDump()
		{
			Assert.Empty(Backup("bob@example.org"));
		}
	}
}
