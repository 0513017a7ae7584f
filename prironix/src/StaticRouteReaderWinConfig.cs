/*
 * Loads static routes from an INI file: General/numroutes gives N, and sections Route1 through
 * RouteN each supply a uri, local, public and relay IPv4 address/port pairs, and a nodeid. Each
 * route becomes a NodeIdAddressBind keyed by its nodeid string.
 */
using System;
using System.Collections;

using Nini.Config;
using AnnealingStream;

namespace prironix
{
	internal class StaticRouteReaderWinConfig
	{
		/// <summary>
		/// Returns a hashtable of the nodes and URIAddresses represented in the given routes file.  The hashtable contains string, NodeIdAddressBind as key value pairs.
		/// </summary>
		/// <returns>Hashtable of (string, NodeIdAddressBind)</returns>
		public static Hashtable Read(string routesFile)
		{
			IConfigSource source = new Nini.Config.IniConfigSource(routesFile);

			Hashtable hash = new Hashtable();

			int numRoutes = ReadInt(source, "General", "numroutes");

			// A numroutes of 0 or less yields an empty table; a repeated nodeid makes
			// Hashtable.Add throw ArgumentException.
			for(int i=1; i <= numRoutes; i++)
			{
				URIAddress routeAddress = new URIAddress();

				routeAddress.AddressURI = ReadString(source, "Route"+i, "uri");
            	// IPAddress.Parse throws FormatException for a malformed address.
            	routeAddress.IPv4LocalEndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ReadString(source, "Route"+i, "ipv4localaddress")), ReadInt(source, "Route"+i, "ipv4localport"));
            	routeAddress.IPv4PublicEndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ReadString(source, "Route"+i, "ipv4publicaddress")), ReadInt(source, "Route"+i, "ipv4publicport"));
            	routeAddress.RelayIPv4EndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ReadString(source, "Route"+i, "relayipv4address")), ReadInt(source, "Route"+i, "relayipv4port"));
				
				hash.Add(ReadString(source, "Route"+i, "nodeid"), new NodeIdAddressBind(routeAddress, new NodeId(ReadString(source, "Route"+i, "nodeid"))));
			}

			return hash;
		}

		private static string ReadString(IConfigSource source, string configName, string field)
		{
			// A missing field throws ArgumentException naming that field instead of falling back
			// to a default.
			if(!source.Configs[configName].Contains(field))
				throw new ArgumentException("Could not read configuration field "+field+".");

			return source.Configs[configName].GetString(field);
		}
		private static int ReadInt(IConfigSource source, string configName, string field)
		{
			if(!source.Configs[configName].Contains(field))
				throw new ArgumentException("Could not read configuration field "+field+".");
			
			return source.Configs[configName].GetInt(field);
		}
	}
}
