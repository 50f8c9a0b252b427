/*
 * Tests the CommuniGate Pro settings parser on text that mixes a comment line, quoted and bare
 * strings, nested arrays and a nested dictionary. It then checks the MySQL-protocol client against
 * a live MariaDB: one query reads an integer, a non-ASCII string and a NULL, another checks
 * repeated column names and boolean values, and a wrong password must throw MySqlException.
 */
using System.Collections;
using MailMigrator.Providers.CommuniGatePro;
using MailMigrator.Utils.MySqlClient;
using Xunit;

namespace Tests
{
	// The CommuniGate Pro settings parser and the MariaDB client, against the server that .ci/run starts on
	// 127.0.0.1:3306 with user mailmigrator (password mailmigrator) and table mailmigrator_test.messages.
	public class MailMigratorUtilsTests
	{
		[Fact]
		public void ParsesSettingsDictionary()
		{
			// Only the line starting with # is a comment; the bare #FF0000 value stays a plain
			// string.
			var values = new CGParser("# comment line\n{\n  Name = \"Mail Server\";\n  Color = #FF0000;\n  Password = \"p\\\"w\";\n"
				+ "  Limits = (10, \"a b\", (x, y));\n  Nested = { Key = Value; };\n}\n", false).GetValues();
			Assert.Equal("Mail Server", values["Name"]);
			Assert.Equal("#FF0000", values["Color"]);
			// Escapes inside quotes are kept as written here, unlike ParseCString in another test.
			Assert.Equal("p\\\"w", values["Password"]);
			// Arrays come back as ArrayList and dictionaries as Hashtable, nested inside one
			// another.
			var limits = (ArrayList)values["Limits"];
			Assert.Equal(new object[] { "10", "a b" }, limits.GetRange(0, 2).ToArray());
			Assert.Equal(new object[] { "x", "y" }, ((ArrayList)limits[2]).ToArray());
			Assert.Equal("Value", ((Hashtable)values["Nested"])["Key"]);
		}

		static MySqlConnection Connect(string password)
		{
			// Opening here means a rejected login throws out of Connect itself.
			var connection = new MySqlConnection(new MySqlConnectionParameters {
				host = "127.0.0.1", port = 3306, database = "mailmigrator_test", user = "mailmigrator", password = password });
			connection.Open();
			return connection;
		}

		[Fact]
		public void ReadsRowsFromMariaDB()
		{
			using (var connection = Connect("mailmigrator")) {
				var command = connection.CreateCommand();
				command.CommandText = "SELECT id, subject, folder FROM messages ORDER BY id";
				using (var reader = command.ExecuteReader()) {
					Assert.True(reader.Read());
					Assert.Equal(1, reader.GetInt32(reader.GetOrdinal("id")));
					// A non-ASCII subject checks that text columns come back intact.
					Assert.Equal("Grüße aus Köln", reader.GetString(reader.GetOrdinal("subject")));
					Assert.True(reader.IsDBNull(reader.GetOrdinal("folder")));
					// The table is expected to hold exactly one row.
					Assert.False(reader.Read());
				}
				// Two columns of one name both count, and a boolean comes as the digit 0 or 1.
				command.CommandText = "SELECT id = 2 AS b, id = 1 AS b FROM messages";
				using (var reader = command.ExecuteReader()) {
					Assert.True(reader.Read());
					Assert.Equal(2, reader.FieldCount);
					Assert.False(reader.GetBoolean(0));
					Assert.True(reader.GetBoolean(1));
				}
			}
		}

		[Fact]
		public void WrongPasswordFails()
		{
			Assert.Throws<MySqlException>(() => Connect("wrong"));
		}
	}
}
