// Stands in for the Helm 3 control panel's object model, which on a real server reads the panel's database.
// Here the panel's data come from one XML file whose path the environment variable HELM3_DATA gives:
//   <helm3>
//     <server id="1" name="WEB1" ip="10.0.0.1">          main address, extra addresses as <ip>
//       <ip>10.0.0.2</ip>
//       <service id="1" type="Web" interface="IIS6" root="C:\Domains" />
//     </server>
//     <domain id="1" name="example.com" client="alice" reseller="bob" user="7" services="1">
//       <disk user="7">12.5</disk>                       disk usage of a system user on the domain
//     </domain>
//   </helm3>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Helm3
{
	public enum ServiceType { Web = 1, Email = 2 }

	static class Data
	{
		static XElement root;

		public static IEnumerable<XElement> All(string name)
		{
			if (root == null)
				root = XDocument.Load(Environment.GetEnvironmentVariable("HELM3_DATA")).Root;
			return root.Descendants(name);
		}

		public static int Int(XElement e, string name) => int.Parse((string)e.Attribute(name));
	}

	public class CServer
	{
		public int Id;
		public string MachineName, IPAddress;

		public static IList<CServer> Search() => Data.All("server").Select(s => new CServer {
			Id = Data.Int(s, "id"), MachineName = (string)s.Attribute("name"), IPAddress = (string)s.Attribute("ip") }).ToList();
	}

	public class CIPAddress
	{
		public string Address;

		public static IList<CIPAddress> SearchByServer(int serverId) => Data.All("server").Where(s => Data.Int(s, "id") == serverId)
			.Elements("ip").Select(ip => new CIPAddress { Address = ip.Value }).ToList();
	}

	public class CDomain
	{
		public int Id, SystemUserId;
		public string Name, ClientName, ResellerName;

		public static IList<CDomain> Search() => Data.All("domain").Select(d => new CDomain {
			Id = Data.Int(d, "id"), SystemUserId = Data.Int(d, "user"), Name = (string)d.Attribute("name"),
			ClientName = (string)d.Attribute("client"), ResellerName = (string)d.Attribute("reseller") }).ToList();

		public static IList<CDomain> SearchByName(string name) =>
			Search().Where(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
	}

	public static class CDiskSpace
	{
		public static decimal SearchByDomain(int domainId, int systemUserId) => Data.All("domain").Where(d => Data.Int(d, "id") == domainId)
			.Elements("disk").Where(u => Data.Int(u, "user") == systemUserId).Sum(u => decimal.Parse(u.Value, System.Globalization.CultureInfo.InvariantCulture));
	}

	public class CService
	{
		public int ServerId;
		public string ServerIpAddress, InterfaceName, RootWebDirectory;

		static IEnumerable<CService> Find(Func<XElement, bool> match, ServiceType type) => Data.All("service")
			.Where(s => match(s) && (string)s.Attribute("type") == type.ToString()).Select(s => new CService {
				ServerId = Data.Int(s.Parent, "id"), ServerIpAddress = (string)s.Parent.Attribute("ip"),
				InterfaceName = (string)s.Attribute("interface"), RootWebDirectory = (string)s.Attribute("root") });

		public static IList<CService> SearchByServer(int serverId, ServiceType type) =>
			Find(s => Data.Int(s.Parent, "id") == serverId, type).ToList();

		public static IList<CService> SearchByDomain(int domainId, ServiceType type) => Find(s => Data.All("domain")
			.Any(d => Data.Int(d, "id") == domainId && ((string)d.Attribute("services") ?? "").Split(' ').Contains((string)s.Attribute("id"))), type).ToList();
	}
}
