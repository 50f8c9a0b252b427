/*
 * Unit-tests core MailMigrator parts in process: a dump written by DumpWriter and read back by
 * DumpReader, folder names moved between delimiters, IMAP flag text, and RFC 822 line reading that
 * turns bare LF into CRLF. Because DumpWriter writes to descriptor 1, the round trip swaps that
 * descriptor for a file with libc dup and dup2 and puts it back afterwards. The class belongs to a
 * collection that xUnit runs without parallelism, so no other test writes to standard output
 * meanwhile.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using MailMigrator.Core.Dumps;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Entities.Utils;
using MailMigrator.Utils;
using Xunit;

namespace Tests
{
	// DumpWriter writes to the process's standard output (file descriptor 1), so the round trip
	// points descriptor 1 at a file for a moment; nothing else may run meanwhile.
	[CollectionDefinition("StandardOutput", DisableParallelization = true)]
	public class StandardOutputCollection
	{
	}

	[Collection("StandardOutput")]
	public class MailMigratorCoreTests
	{
		[DllImport("libc")] static extern int dup(int fd);
		[DllImport("libc")] static extern int dup2(int fd, int fd2);
		[DllImport("libc")] static extern int close(int fd);

		/// <summary>
		/// The packed form joins folder parts with this marker, whatever the source delimiter was.
		/// </summary>
		const string Marker = "<?FolderDelimiter?>";

		[Fact]
		public void DumpReadsBackAsWritten()
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(dir);
			try {
				string eml = Path.Combine(dir, "b.eml"), dump = Path.Combine(dir, "dump");
				byte[] first = Encoding.UTF8.GetBytes("Subject: Grüße\r\n\r\nbody\r\n");
				File.WriteAllText(eml, "Subject: two\n\nsecond\n");
				// A copy of the real standard output, so the finally block can put it back even if
				// writing throws.
				int saved = dup(1);
				using (var file = new FileStream(dump, FileMode.Create)) {
					// From here on, every write to descriptor 1 goes into the dump file until dup2
					// restores the saved copy.
					dup2((int)file.SafeFileHandle.DangerousGetHandle(), 1);
					try {
						var writer = new DumpWriter();
						// The backslash-separated folder is expected back dot-separated, so the
						// writer must store it in packed form.
						writer.DumpFromContents("a@host", "Work\\Projects\\2026", IMAPFlags.Seen | IMAPFlags.Flagged, first);
						// With a null UID the reader is expected to report the hash of the file as
						// the UID, as asserted below.
						writer.DumpFromFile(null, "", IMAPFlags.None, eml);
						// Close runs before descriptor 1 is restored, so anything it flushes still
						// lands in the file.
						writer.Close();
					} finally {
						dup2(saved, 1);
						close(saved);
					}
				}
				var reader = new DumpReader(dump);
				MailMessage a = reader.ReadMessage(), b = reader.ReadMessage();
				Assert.Null(reader.ReadMessage());
				reader.Close();
				Assert.Equal("a@host", a.UID);
				Assert.Equal("Work.Projects.2026", a.GetFolderName("."));
				Assert.Equal("\\Seen \\Flagged", a.GetFlagsAsString());
				Assert.Equal(first, a.BodyContent);
				Assert.Equal(HashUtils.CalculateHashForFile(eml), b.UID);
				Assert.Equal("", b.GetFolderName("/"));
				Assert.Equal("", b.GetFlagsAsString());
				Assert.Equal(File.ReadAllBytes(eml), b.BodyContent);
			} finally {
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void FoldersMoveBetweenDelimiters()
		{
			string packed = MailMessageFolderUtils.Pack("a.b.c", ".");
			Assert.Equal("a" + Marker + "b" + Marker + "c", packed);
			Assert.Equal("a/b/c", MailMessageFolderUtils.Unpack(packed, "/"));
			Assert.Equal("a.b", MailMessageFolderUtils.Unpack(MailMessageFolderUtils.Pack("a/b", "/"), "."));
			Assert.Equal(packed, MailMessageFolderUtils.Pack(packed));
			Assert.Equal(packed, MailMessageFolderUtils.Pack("a\\b\\c"));
			Assert.Equal(packed, MailMessageFolderUtils.Pack(Path.Combine("a", "b", "c")));
			// An INBOX folder is expected to come back as an empty folder name.
			Assert.Equal("", new MailMessage("x", "INBOX", IMAPFlags.None, new byte[0]).GetFolderName("/"));
		}

		[Fact]
		public void FlagsGoToImapNamesAndBack()
		{
			// ORing every enum value gives all flags at once; None adds nothing.
			IMAPFlags all = Enum.GetValues(typeof(IMAPFlags)).Cast<IMAPFlags>().Aggregate((x, y) => x | y);
			string text = IMAPFlagsUtils.FlagsToString(all);
			Assert.Equal("\\Seen \\Answered \\Flagged \\Deleted \\Draft $Forwarded $MDNSent", text);
			// The leading parenthesis imitates an IMAP flag list, which the parser is expected to
			// skip.
			Assert.Equal(all, IMAPFlagsUtils.FlagsFromString("(" + text));
			// Matching ignores case, and \Recent is dropped because no enum value gives that name,
			// as the full list above shows.
			Assert.Equal(IMAPFlags.Seen | IMAPFlags.Forwarded, IMAPFlagsUtils.FlagsFromString("(\\seen \\Recent $Forwarded"));
			Assert.Equal("", IMAPFlagsUtils.FlagsToString(IMAPFlags.None));
		}

		[Fact]
		public void BareLfMessageGoesOutInCrlfRows()
		{
			// Bare LF lines, a folded Message-ID, a lone dot line and a last line without an
			// ending, all of which the reader must return as CRLF rows.
			string text = "From: Ann <ann@example.org>\nMessage-ID:\n <Id.1@example.org> \nDate: Thu, 17 Dec 2026 10:00:00 -0130 (X)\n\nbody\n.\nlast";
			byte[] data = Encoding.ASCII.GetBytes(text);
			var reader = new RFC822Reader(data);
			var rows = new MemoryStream();
			int id = reader.BeginRead();
			for (byte[] row; (row = reader.ReadByteLine(true, false, false)) != null;) {
				rows.Write(row, 0, row.Length);
			}
			reader.EndRead(id);
			// Every row ends in CRLF, including the last one, which had no line end.
			Assert.Equal(text.Replace("\n", "\r\n") + "\r\n", Encoding.ASCII.GetString(rows.ToArray()));
			// The IMAP size must be the CRLF length: data.Length plus one byte for each bare LF,
			// plus two for the final CRLF that is added.
			Assert.Equal(rows.Length, new MailMigrator.Providers.TCP.IMAPProvider().GetMessageSize(data));
			Assert.Equal("Ann <ann@example.org>", reader.From);
			Assert.Equal("Id.1@example.org", MailMessageUtils.GetNormalizedMessageID(data));
			// The date is expected in IMAP internal-date form, with the parenthesised comment
			// dropped.
			Assert.Equal("17-Dec-2026 10:00:00 -0130", new MailMessage("x", "", IMAPFlags.None, data).GetDate());
		}
	}
}
