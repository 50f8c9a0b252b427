/*
 * Command-line agent that branches on its first argument: it either writes a migration dump to a
 * file, or looks up one fact in the Helm3 data and prints it to standard output. The dump commands
 * go through Helm3Agent. The query commands call the C-prefixed search classes directly and print
 * plain text or XML. Exit code 0 means the command ran; 1 means the command was missing or unknown
 * or, for some queries, that nothing matched. Arguments after the command are read by index with
 * no count check.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Reflection;

using Helm3;
using ForeignMigratorCore;
using HelmMigrator.Helm3Dumpers;

namespace HelmMigrator
{
	public class Helm3MigrationAgent
	{
		private static int Main(string[] args)
		{
			if (args.Length < 1) {
				Console.WriteLine("Command was not specified.");
				return 1;
			}
			switch (args[0])
			{
			case "--create-shallow-dump": return WriteShallowDump(args);
			case "--create-full-dump": return WriteFullDump(args);
			case "--get-diskspace-usage": return GetDiskspaceUsage(args);
			case "--get-vhost-dir": return GetVhostDir(args);
			case "--get-mail-provider": return GetMailProvider(args);
			case "--is-fake-domain": return IsFakeDomain(args);
			case "--get-service-ips": return GetServiceIps(args);
			case "--get-servers-info": return GetServersInfo();
			default:
				Console.WriteLine("Invalid command was specified.");
				return 1;
			}
		}

		private static int WriteShallowDump(string[] args)
		{
			Helm3Agent agent = new Helm3Agent();
			// args[1] is the output path; FileMode.Create overwrites any existing file.
			string filename = args[1];
			using (Stream output = new FileStream(filename, FileMode.Create)) {
				agent.WriteShallowDumpXml(output);
			}

			return 0;
		}

		private static int WriteFullDump(string[] args)
		{
			Helm3Agent agent = new Helm3Agent();

			DumpDescription desc = new ForeignMigratorCore.DumpDescription(agent.PlatformID, new ForeignMigratorCore.MigrationParameters());
			// The native dump directory is the folder that contains the running executable.
			desc.m_RemoteNativeDumpDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

			// The agent gets the migration parameters first and then the dump description, and
			// both calls come before PrepareDump.
			agent.Initialize(desc.m_MigrationParameters);
			agent.InitializeDump(desc);

			Helm3Dumpers.Set<string> resellers = null;
			Helm3Dumpers.Set<string> clients = null;
			Helm3Dumpers.Set<string> domains = null;

			if (args.Length >= 3 && args[1] == "--filter") {
				string filename = args[2];
				XmlDocument doc = new XmlDocument();
				doc.Load(filename);
				resellers = getObjectsSetFromXml(doc, "migration-objects-list/resellers/reseller");
				clients =   getObjectsSetFromXml(doc, "migration-objects-list/clients/client");
				domains =   getObjectsSetFromXml(doc, "migration-objects-list/domains/domain");
			}

			agent.PrepareDump(desc, resellers, clients, domains);
			return 0;
		}

		// <domain_name> <system_user_id>
		private static int GetDiskspaceUsage(string[] args)
		{
			string domainName = args[1];
			string systemUser = args[2];

			// Only the first matching domain is used, because the loop returns after one pass. If
			// no domain matches, "0" is printed and the exit code is still 0. A non-numeric user
			// id makes int.Parse throw.
			foreach (var domain in CDomain.SearchByName(domainName)) {
				decimal usage = CDiskSpace.SearchByDomain(domain.Id, int.Parse(systemUser));
				Console.WriteLine(usage);
				return 0;
			}

			Console.WriteLine("0");
			return 0;
		}

		private static int GetVhostDir(string[] args)
		{
			string ipAddress = args[1];
			IList<CServer> servers = CServer.Search();

			// Each server's address list is its primary IPAddress plus its extra addresses. The
			// first web service of the first server that owns the given address prints its root
			// directory. If nothing is found, nothing is printed and the exit code is still 0.
			foreach (CServer server in servers) {
				List<string> serverIps = new List<string>();
				serverIps.Add(server.IPAddress);
				foreach (CIPAddress ip in CIPAddress.SearchByServer(server.Id)) {
					serverIps.Add(ip.Address);
				}
				if (serverIps.Contains(ipAddress)) {
					foreach (CService service in CService.SearchByServer(server.Id, ServiceType.Web)) {
						Console.WriteLine(service.RootWebDirectory);
						return 0;
					}
				}
			}
			return 0;
		}

		private static int GetMailProvider(string[] args)
		{
			string domainName = args[1];

			// Prints the interface name of the first email service of the first matching domain,
			// or exits with 1 if there is none.
			foreach (var domain in CDomain.SearchByName(domainName)) {
				foreach (var service in CService.SearchByDomain(domain.Id, ServiceType.Email)) {
					Console.WriteLine(service.InterfaceName);
					return 0;
				}
			}

			return 1;
		}

		private static int IsFakeDomain(string[] args)
		{
			string domainName = args[1];
			IList<CDomain> domains = CDomain.SearchByName(domainName);
			// Prints "False" when a domain with that name exists and "True" otherwise; the exit
			// code is always 0.
			if (0 < domains.Count) {
				Console.WriteLine("False");
				return 0;
			}

			Console.WriteLine("True");
			return 0;
		}

		// <domain_name> <service_type>
		private static int GetServiceIps(string[] args)
		{
			string domainName = args[1];
			string serviceType = args[2];

			foreach (var domain in CDomain.SearchByName(domainName)) {
				// The service type argument is parsed as an integer and cast to ServiceType. Only
				// the first service found is written: its server IP comes first, then every
				// address that SearchByServer returns for that server.
				foreach (var service in CService.SearchByDomain(domain.Id, (ServiceType)int.Parse(serviceType))) {
					XmlDocument doc = new XmlDocument();
					XmlNode addresses = doc.CreateElement("ip-addresses");
					doc.AppendChild(addresses);

					XmlElement mainIp = doc.CreateElement("ip-address");
					mainIp.SetAttribute("ip", service.ServerIpAddress);
					addresses.AppendChild(mainIp);

					foreach (var server_ip in CIPAddress.SearchByServer(service.ServerId)) {
						XmlElement ip = doc.CreateElement("ip-address");
						ip.SetAttribute("ip", server_ip.Address);
						addresses.AppendChild(ip);
					}

					doc.Save(Console.Out);

					return 0;
				}
			}
			// Reached only when no domain or matching service exists.
			return 1;
		}

		private static int GetServersInfo()
		{
			IList<CServer> servers = CServer.Search();

			XmlDocument doc = new XmlDocument();
			XmlNode root = doc.CreateElement("servers");
			doc.AppendChild(root);
			// Each server element lists only the addresses from SearchByServer, not the server's
			// primary IPAddress as GetVhostDir does.
			foreach (CServer server in servers) {
				XmlNode host = doc.CreateElement("server");
				root.AppendChild(host);

				XmlNode name = doc.CreateElement("name");
				name.AppendChild(doc.CreateTextNode(server.MachineName));
				host.AppendChild(name);

				XmlNode adresses = doc.CreateElement("ip-addresses");
				host.AppendChild(adresses);
				foreach (CIPAddress ip in CIPAddress.SearchByServer(server.Id)) {
					XmlElement ip_elem = doc.CreateElement("ip-address");
					ip_elem.AppendChild(doc.CreateTextNode(ip.Address));
					adresses.AppendChild(ip_elem);
				}
			}

			doc.Save(Console.Out);

			return 0;
		}

		private static Set<string> getObjectsSetFromXml(XmlDocument doc, string xpath)
		{
			// Collects the InnerText of each node that matches xpath; the set is empty when
			// nothing matches.
			Set<string> result = new Set<string>();
			foreach (XmlNode x in doc.SelectNodes(xpath)) {
				result.Add(x.InnerText);
			}

			return result;
		}
	}
}
