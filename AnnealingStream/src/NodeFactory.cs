using System;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Text;
using log4net;

namespace AnnealingStream
{
	/// <summary>
	/// Builds nodes and joins them to a cloud or simulation, using settings from a config file or
	/// the application configuration.
	/// </summary>
	public class NodeFactory
	{
		private static readonly ILog log = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		private string commsProviderAsm = string.Empty;

		private string relay = string.Empty;

		private string nodeId = string.Empty;

		private string localURI = string.Empty;

		private int localPort = 0;

		private int cloudNumber = 0;

		public string Relay 
		{
			set 
			{
				relay = value;
			}
			get 
			{
				return relay;
			}
		}

		public int LocalPort 
		{
			set 
			{
				localPort = value;
			}
			get 
			{
				return localPort;
			}
		}
	
		public int CloudNumber
		{
			set 
			{
				cloudNumber = value;
			}
			get 
			{
				return cloudNumber;
			}
		}

		private ICommsProvider commsProvider;

		private ISeeder seeder;

		/// <summary>
		/// Create a Simulated node (used by the simulators) that will populate the specified node graph with
		/// events that are to be processed. Either in a multithreaded or sequential way. The latter being the
		/// most stable.
		/// </summary>
		/// <param name="nodeIdx">
		/// The NodeId for this node. If it is null. It will be calculated by the ICommsProvider being used.
		/// </param>
		/// <param name="commsProvider">
		/// The comms provider for this node. In this case the Simulators SimCore Provider type.
		/// </param>
		/// <returns></returns>
		public Node CreateSimNode(NodeId nodeIdx, ICommsProvider commsProvider)
		{
			// Simulation nodes are made active at once; real nodes stay inactive until JoinCloud.
			Node result = new Node(commsProvider.GetTimer(), 
								   commsProvider.GetTopology(), 
								   commsProvider.GetSendMessage(),
								   null, nodeIdx, commsProvider.LocalPhysicalAddress);
			result.commsProvider = commsProvider;
			result.SetActive(true);
			return result;
		}

		/// <summary>
		/// Create a Node (for use with the 'join cloud' method.
		/// </summary>
		/// <param name="nodeIdx">
		/// The NodeId for this node. If it is null. It will be calculated by the ICommsProvider being used.
		/// </param>
		/// <returns>
		/// A new configured node, that is not active (i.e. with a cloud) 
		/// and not listening to a physical port for Comms.
		/// </returns>
		public Node CreateNode(NodeId nodeIdx, bool developerMode)
		{
			// The comms provider and seeder are created lazily on first use and then shared by
			// every node this factory builds.
			if (commsProvider == null)
				SetCommsProvider(commsProviderAsm, cloudNumber, developerMode);
			
			if (seeder == null)
				seeder = commsProvider.CreateSeeder(relay);

			// With no configured URI one is built from the machine name hash, local IPv4 or IPv6
			// address, and current ticks, so two nodes on one machine get different URIs.
			if (localURI == null || localURI.Equals(""))
			{
				Pelbeza.Sys.Net.IPHelper ipHelper = new Pelbeza.Sys.Net.IPHelper();
				Pelbeza.Sys.Net.IPv6Helper ipv6Helper = new Pelbeza.Sys.Net.IPv6Helper();

				StringBuilder stringBuilder = new StringBuilder();
				stringBuilder.Append("pcp://"); 
				stringBuilder.Append(System.Environment.MachineName.GetHashCode());
				stringBuilder.Append(":");
				if (ipHelper.LocalIP != null)
				{					
					stringBuilder.Append(ipHelper.LocalIP.ToString());
				}				
				else if (ipv6Helper.LocalPublicIP != null)
				{
					stringBuilder.Append(ipv6Helper.LocalPublicIP.ToString());
				}
				else
				{
					stringBuilder.Append("no-network");
				}
				stringBuilder.Append(":");
				// The URI is then cached, so later nodes from this factory reuse it.
				stringBuilder.Append(DateTime.Now.Ticks);

				localURI = stringBuilder.ToString();
			}

			commsProvider.LocalURI = localURI;
			Node node = new Node(commsProvider.GetTimer(), 
				commsProvider.GetTopology(), 
				commsProvider.GetSendMessage(),
				null, nodeIdx, commsProvider.LocalPhysicalAddress);
						
			node.seeder = seeder;
			node.commsProvider = commsProvider;

			return node;
		}
		
		/// <summary>
		/// Create a new node, using one of the various types of configuration that 
		/// is possible, i.e. passed in at the command line which sets the member fields, 
		/// by calling set config, or if not specified using a NodeId generater, and then 
		/// finally the GenerateRandomNodeId method.
		/// </summary>
		/// <returns>
		/// A brand new Node not in any cloud.
		/// </returns>
		public Node CreateNode(bool developerMode)
		{
			NodeId nodeId;

			// A configured node id wins; otherwise a random one is generated.
			if(this.nodeId != null && this.nodeId != string.Empty)
				nodeId = NodeId.Parse(this.nodeId);
			else
				nodeId = GenerateRandomNodeId();

			return CreateNode(nodeId, developerMode);
		}

		/// <summary>
		/// Create a new node from the specified NodeId string.
		/// </summary>
		/// <returns>
		/// A brand new Node not in any cloud.
		/// </returns>
		public Node CreateNode(string nodeIds, bool developerMode)
		{
			// NodeId.Parse decides how a malformed string is handled.
			NodeId nodeId = NodeId.Parse(nodeIds);
			return CreateNode(nodeId, developerMode);
		}

		/// <summary>
		/// Set the seeder to use when joining Node's to this set of Provider's.
		/// </summary>
		/// <param name="seeder">
		/// Seeder, based on configuration information.
		/// </param>
		public void SetSeeder(ISeeder seeder)
		{
			this.seeder = seeder;
		}

		/// <summary>
		/// Set the comms provider that to use when joining Node's to this set of Provider's.
		/// </summary>
		/// <param name="commsProvider">
		/// The provider, based on configuration information.
		/// </param>
		public void SetCommsProvider(ICommsProvider commsProvider)
		{
			this.commsProvider = commsProvider;
		}

		/// <summary>
		/// Used to dynamically load a Provider from a string assembly name, cloudnumber and developerMode enabled 
		/// Boolean flag.
		/// </summary>
		/// <param name="assemblyName">The assembly name to dynamically load</param>
		/// <param name="cloudNumber">The cloud number that should be accociated with this provider</param>
		/// <param name="developerMode">True for developer mode.</param>
		public void SetCommsProvider(string assemblyName, int cloudNumber, bool developerMode)
		{
			commsProvider = CommsFactory.CreateCommsProvider(assemblyName, cloudNumber, developerMode);
		}


		/// <summary>
		/// Generates a NodeId for this node.
		/// </summary>
		/// <returns></returns>
		public NodeId GenerateRandomNodeId()
		{
			System.Security.Cryptography.SHA1CryptoServiceProvider sha1p = 
				new System.Security.Cryptography.SHA1CryptoServiceProvider();
			
			// The seed is 16 bytes: the first 8 from the clock ticks, the last 8 from the random
			// generator.
			byte[] seed = new byte[16];

			//half from pure RNG
			byte[] pureRandom = new byte[8];

			// The generator is seeded from the low 36 bits of the file time, cut down to an int.
			Random rng = new Random(
				(int)(DateTime.Now.ToFileTimeUtc() & 0x0000000FFFFFFFF)
				);

			long timenow = DateTime.Now.Ticks;

			//create a part from the timer and the number generator's stream
			for(int i = 0; i < seed.Length / 2; i ++) 
			{
				// Takes the ticks one byte at a time, lowest byte first; e.g. ticks 0x0102 give
				// 0x02, then 0x01.
				seed[i] = (byte)(timenow & 0xFF);

				timenow = timenow >> 8;

				// Whenever both low bits of a byte are set a random value is drawn and thrown
				// away, shifting the stream used below.
				if((seed[i] & 0x03) == 0x03)
					rng.Next(); //slightly better distribution.
			}
			
			//create a total pure random part of the id
			rng.NextBytes(pureRandom);
			for(int i = seed.Length / 2; i < seed.Length; i ++) 
			{
				// Offset by 8 because this loop fills the second half of the seed.
				seed[i] = pureRandom[i - 8];
			}
			
			//and turn that part into a hashed SHA1 binary Id
			NodeId result = new NodeId();
			// The 16-byte seed is hashed with SHA-1 into a 20-byte id.
			result.SetNodeId(sha1p.ComputeHash(seed));

			return result;
		}
		
		/// <summary>
		/// Get the current Comms Provider to use when joining this node to a cloud.
		/// </summary>
		/// <returns></returns>
		public ICommsProvider GetCommsProvider()
		{
			return commsProvider;
		}

		/// <summary>
		/// Configure this Node from an xpl configuration file sent in.
		/// </summary>
		/// <param name="configFile">
		/// The XPL configuration file to use.
		/// </param>
		public void SetConfig(string configFile) 
		{
			System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
			// With no resolver, external entities and DTDs in the file are not fetched.
			doc.XmlResolver = null;
			doc.Load(configFile);
			// Only the first node element is read; unknown child elements are ignored.
			System.Xml.XmlNode nodeConfig = doc.GetElementsByTagName("node")[0];
			for(int i = 0; i < nodeConfig.ChildNodes.Count; i ++) 
			{
				if(nodeConfig.ChildNodes[i].Name.Equals("CommsProvider")) 
				{
					this.commsProviderAsm = nodeConfig.ChildNodes[i].InnerXml;
					continue;
				}
				else if(nodeConfig.ChildNodes[i].Name.Equals("relay")) 
				{
					this.relay = nodeConfig.ChildNodes[i].InnerXml;
					continue;
				}
				else if(nodeConfig.ChildNodes[i].Name.Equals("nodeid")) 
				{
					this.nodeId = nodeConfig.ChildNodes[i].InnerXml;
					continue;
				}
				else if(nodeConfig.ChildNodes[i].Name.Equals("localURI")) 
				{
					this.localURI = nodeConfig.ChildNodes[i].InnerXml;
					continue;
				}
				else if(nodeConfig.ChildNodes[i].Name.Equals("localPort")) 
				{
					try {
						// A non-numeric port is logged and the previous port is kept.
						this.localPort = int.Parse(nodeConfig.ChildNodes[i].InnerXml);
					} catch (Exception du) 
					{
						log.Error(du);
					}
					continue;
				}
			}
		}

		/// <summary>
		/// Configure this Node from the application configuration.
		/// </summary>
		public void Config() 
		{
			// Settings are read under the entry assembly name; the comms provider defaults to
			// prironix.
			string appName = Assembly.GetEntryAssembly().GetName().Name + "/configuration/node";
			this.commsProviderAsm = Pelbeza.Configuration.AppConfig.GetConfig.ReadString(appName + "/CommsProvider", "prironix");
			this.relay = Pelbeza.Configuration.AppConfig.GetConfig.ReadString(appName + "/relay");
			this.nodeId = Pelbeza.Configuration.AppConfig.GetConfig.ReadString(appName + "/nodeid");

			this.localURI = Pelbeza.Configuration.AppConfig.GetConfig.ReadString(appName + "/localURI");
			this.localPort = Pelbeza.Configuration.AppConfig.GetConfig.ReadInt32(appName + "/localPort");

			this.cloudNumber = Pelbeza.Configuration.AppConfig.GetConfig.ReadInt32(appName + "/cloudnumber");
		}

		public void JoinCloud(Node node) 
		{
			// The node is made active only after it has joined the cloud.
			JoinCloud(node, localPort);
			node.SetActive(true);
		}

		/// <summary>
		/// Join a cloud that has already been configured and build with a Node.
		/// </summary>
		/// <param name="node">
		/// The node that has already been created via CreateNode().
		/// </param>
		public void JoinCloud(Node node, int pastryLocalPort) 
		{
			try 
			{
				commsProvider.NotifyNodeCreated(node, node.seeder, pastryLocalPort);
			} 
			catch (System.Net.Sockets.SocketException se) 
			{
				// If the port is in use, the join is retried without a port so the provider picks
				// one; other socket errors are rethrown.
				if(se.ErrorCode == 10048) //Address already in use.
				{
					commsProvider.NotifyNodeCreated(node, node.seeder);
				}
				else
					throw se;
			}
		}

		/// <summary>
		/// Join a simulation that has already been configured and build with a Node.
		/// </summary>
		/// <param name="node">
		/// The node that has already been created via CreateSimNode().
		/// </param>
		public void JoinSim(Node node)
		{
			// Queued events are processed only once the node is active.
			node.SetActive(true);
			node.ProcessQueuedEvents();
		}
	}
}
