/*
 * Runs HelmMigrator.exe against a small XML description of servers and domains, passed through the
 * HELM3_DATA variable, and checks its one-line answers, its XML reports and the shallow-to-full
 * dump flow. Every run rewrites the data file beside the test assembly, and the program's list and
 * dump files land in that folder too. The filter test edits the shallow list the program wrote and
 * hands it back, so it depends on that list's two-level element layout.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
	public class HelmMigratorTests
	{
		// The panel's data for the stand-in object model: two servers, two domains of two clients and resellers.
		const string Data = @"<helm3>
  <server id='1' name='WEB1' ip='10.0.0.1'><ip>10.0.0.2</ip>
    <service id='1' type='Web' interface='IIS6' root='C:\Domains' /><service id='2' type='Email' interface='MailEnable' /></server>
  <server id='2' name='MAIL1' ip='10.0.1.1'><service id='3' type='Email' interface='SmarterMail' /></server>
  <domain id='1' name='example.com' client='alice' reseller='bob' user='7' services='1 2'><disk user='7'>12.5</disk></domain>
  <domain id='2' name='other.org' client='carol' reseller='dave' user='8' services='1 3' />
</helm3>";

		static Program Run(params string[] args)
		{
			// The file name is fixed, so each run overwrites the previous copy with the same
			// content.
			string data = Path.Combine(Program.Dir, "helm3-test-data.xml");
			File.WriteAllText(data, Data);
			return Program.Run("HelmMigrator.exe", args, null, null, new Dictionary<string, string> { ["HELM3_DATA"] = data });
		}

		[Theory]
		[InlineData("--get-diskspace-usage example.com 7", 0, "12.5")]
		[InlineData("--get-vhost-dir 10.0.0.2", 0, @"C:\Domains")]
		[InlineData("--get-mail-provider other.org", 0, "SmarterMail")]
		[InlineData("--is-fake-domain example.com", 0, "False")]
		[InlineData("--is-fake-domain nosuch.com", 0, "True")]
		[InlineData("", 1, "Command was not specified.")]
		[InlineData("--bogus", 1, "Invalid command was specified.")]
		public void AnswersOneLine(string args, int exitCode, string output)
		{
			// RemoveEmptyEntries turns the empty case into no arguments at all, which is what
			// produces the missing-command answer.
			var run = Run(args.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries));
			Assert.True(run.ExitCode == exitCode, run.Error);
			Assert.Equal(output, run.Output.TrimEnd('\r', '\n'));
		}

		[Fact]
		public void ServiceIpsAreTheServersAddresses()
		{
			var run = Run("--get-service-ips", "other.org", "2");
			Assert.True(run.ExitCode == 0, run.Error);
			Assert.Equal(new[] { "10.0.1.1" }, XElement.Parse(run.Output).Elements().Select(e => (string)e.Attribute("ip")));
		}

		[Fact]
		public void ServersInfoListsNamesAndAddresses()
		{
			var run = Run("--get-servers-info");
			Assert.True(run.ExitCode == 0, run.Error);
			var servers = XElement.Parse(run.Output).Elements("server");
			Assert.Equal(new[] { "WEB1", "MAIL1" }, servers.Select(s => (string)s.Element("name")));
			// Only the first server's extra ip child is listed as an address, not its ip
			// attribute.
			Assert.Equal(new[] { "10.0.0.2" }, servers.First().Descendants("ip-address").Select(e => e.Value));
		}

		[Fact]
		public void ShallowDumpCutDownFiltersTheFullDump()
		{
			string list = Path.Combine(Program.Dir, "helm3-test-list.xml");
			Assert.Equal(0, Run("--create-shallow-dump", list).ExitCode);
			var doc = XDocument.Load(list);
			// The list is expected to hold six second-level entries; the next line keeps only
			// those whose text is the client value of other.org, so the filter selects that domain
			// alone.
			Assert.Equal(6, doc.Root.Elements().Elements().Count());
			doc.Root.Elements().Elements().Where(e => e.Value != "carol").Remove();
			doc.Save(list);
			var run = Run("--create-full-dump", "--filter", list);
			Assert.True(run.ExitCode == 0, run.Error);
			var domain = XDocument.Load(Path.Combine(Program.Dir, "helm3-dump.xml")).Root.Elements("domain").Single();
			Assert.Equal("other.org", (string)domain.Attribute("name"));
			// Its services 1 and 3 live on different servers, so the full dump gives each service
			// its own server's address, in service order.
			Assert.Equal(new[] { "10.0.0.1", "10.0.1.1" }, domain.Elements("service").Select(s => (string)s.Attribute("server-ip")));
		}
	}
}
