/*
 * Reads the panel's domains through CDomain.Search and writes them out as XML. WriteShallowDumpXml
 * writes the distinct non-null reseller, client and domain names to a stream. PrepareDump writes
 * each chosen domain, with its services and disk usage, to helm3-dump.xml in the dump directory.
 * InitializeDump creates that directory, so it has to run before PrepareDump. A domain is chosen
 * when its own name, its client or its reseller is in the matching set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using Helm3;
using ForeignMigratorCore;

namespace HelmMigrator.Helm3Dumpers
{
	// A set of object names: the resellers, clients or domains chosen for a dump.
	public class Set<T>
	{
		/// <summary>
		/// A name added twice is stored once, because HashSet.Add ignores an item it already holds.
		/// </summary>
		private HashSet<T> items = new HashSet<T>();

		public void Add(T item) { items.Add(item); }
		public bool Contains(T item) { return items.Contains(item); }
	}

	// Writes what the panel holds: the list of objects that can be migrated, and the dump of the chosen ones.
	public class Helm3Agent
	{
		/// <summary>
		/// Each PrepareDump call writes this name in the dump directory, so it replaces the file
		/// left by an earlier call.
		/// </summary>
		private const string DumpFileName = "helm3-dump.xml";

		public string PlatformID { get { return "Helm3"; } }

		// The panel's object model needs no settings of the migration.
		public void Initialize(MigrationParameters parameters)
		{
		}

		public void InitializeDump(DumpDescription desc)
		{
			// Also creates any missing parent folders, and does nothing when the folder already
			// exists.
			Directory.CreateDirectory(desc.m_RemoteNativeDumpDirectory);
		}

		public void WriteShallowDumpXml(Stream output)
		{
			IList<CDomain> domains = CDomain.Search();
			// The names come from the domains, so a reseller or client without a domain is not
			// listed; for example, two domains of client "a" give a single client element "a".
			new XDocument(new XElement("migration-objects-list",
				List("resellers", "reseller", domains.Select(d => d.ResellerName)),
				List("clients", "client", domains.Select(d => d.ClientName)),
				List("domains", "domain", domains.Select(d => d.Name)))).Save(output);
		}

		public void PrepareDump(DumpDescription desc, Set<string> resellers, Set<string> clients, Set<string> domains)
		{
			XElement dump = new XElement("helm3-dump");
			foreach (CDomain domain in CDomain.Search()) {
				// A domain is kept when any one of the three sets matches it. A null set matches
				// every domain, so passing null for any one set dumps all domains.
				if (!In(domains, domain.Name) && !In(clients, domain.ClientName) && !In(resellers, domain.ResellerName))
					continue;
				XElement domainElement = new XElement("domain", new XAttribute("name", domain.Name),
					Attr("client", domain.ClientName), Attr("reseller", domain.ResellerName));
				// Every ServiceType value is searched separately for each domain.
				foreach (ServiceType type in Enum.GetValues(typeof(ServiceType))) {
					foreach (CService service in CService.SearchByDomain(domain.Id, type)) {
						domainElement.Add(new XElement("service", new XAttribute("type", type), Attr("server-ip", service.ServerIpAddress),
							Attr("web-root", service.RootWebDirectory), Attr("interface", service.InterfaceName)));
					}
				}
				domainElement.Add(new XElement("disk-usage", new XAttribute("system-user", domain.SystemUserId),
					CDiskSpace.SearchByDomain(domain.Id, domain.SystemUserId)));
				dump.Add(domainElement);
			}
			new XDocument(dump).Save(Path.Combine(desc.m_RemoteNativeDumpDirectory, DumpFileName));
		}

		private static bool In(Set<string> set, string name)
		{
			// Null means no filter for that kind of name, while an empty set matches nothing.
			return set == null || set.Contains(name);
		}

		private static XAttribute Attr(string name, string value)
		{
			// XElement skips null content, so callers can pass the result straight in and a
			// missing value gives no attribute rather than an empty one.
			return value == null ? null : new XAttribute(name, value);
		}

		private static XElement List(string name, string item, IEnumerable<string> names)
		{
			// Null names are dropped, and Distinct keeps the first of each set of equal names in
			// the order found.
			return new XElement(name, names.Where(n => n != null).Distinct().Select(n => new XElement(item, n)));
		}
	}
}
