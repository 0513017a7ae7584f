// Stand-in for the channels' pool server (poolServerUrl, /pool on the web stand-in's port): Pelbeza.Sys's
// DNS-over-HTTP server (DNSServer over HttpServerBase, TextParser and TextFormatter), the exchange
// written at the top of AnnealingStream's BasicCDNPoolParentFinder and CapactityRegistrationEvent. It records
// each CapacityRegistrationData until its expiry (the registration interval, from its arrival) and
// answers it with a PoolServerAckEvent; it answers a RequestParentData with a
// PossibleParentReplyEvent naming the registered node with the most spare capacity for the topic
// that is neither the asker nor in its block list, or nobody (null).
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using log4net;
using AnnealingStream;
using AnnealingStream.AdvertisingStrategy.PoolServer;
using AnnealingStream.ParentFindingStrategy.BasicCDNPool;
using Pelbeza.Sys.FastSerializer;
using Pelbeza.Sys.Net.Resolver;

namespace StandIns
{
	public class PoolServer : IDNSServerObserver, IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private DNSServer server = new DNSServer();
		private HttpServerBase transport;

		/// <summary>
		/// TopicId -> (NodeId -> object[] { CapacityRegistrationData, DateTime expiry }).
		/// </summary>
		private Hashtable topics = new Hashtable();

		public PoolServer(string prefix)
		{
			transport = new HttpServerBase(prefix);
			server.Formatter = new TextFormatter();
			server.Parser = new TextParser();
			server.Transport = transport;
			server.Observer = this;
		}

		public void OnDNSRequest(string clientUrl, DNSMessage request)
		{
			byte[] data = ((DNSBodyMessage2)request.additionals[0]).userData;
			object question = new FastFormatter().Deserialize(new MemoryStream(data));
			Event answer;
			if (question is CapacityRegistrationData)
			{
				answer = Register((CapacityRegistrationData)question);
			}
			else
			{
				answer = FindParent((RequestParentData)question);
			}
			MemoryStream ms = new MemoryStream();
			new FastFormatter().Serialize(ms, answer);
			server.DNSReply(clientUrl, DNSMessage.CreateSimpleResponse(request.header.id,
				(DNSBodyMessage)request.questions[0], Constants.ErrorFlag.noError, null, ms.ToArray()));
		}

		private Event Register(CapacityRegistrationData registration)
		{
			log.Info("Pool: " + registration.nodeAddr + " has " + registration.spareCapacity + " spare for " + registration.topic);
			lock (topics)
			{
				Hashtable nodes = (Hashtable)topics[registration.topic];
				if (nodes == null)
				{
					nodes = new Hashtable();
					topics[registration.topic] = nodes;
				}
				nodes[registration.nodeAddr.NodeId] = new object[] { registration, DateTime.Now.AddMilliseconds(registration.expireTime) };
			}
			return new PoolServerAckEvent();
		}

		private Event FindParent(RequestParentData request)
		{
			CapacityRegistrationData best = null;
			lock (topics)
			{
				Hashtable nodes = (Hashtable)topics[request.topic];
				if (nodes != null)
				{
					foreach (object[] entry in nodes.Values)
					{
						CapacityRegistrationData r = (CapacityRegistrationData)entry[0];
						if ((DateTime)entry[1] > DateTime.Now && r.spareCapacity > 0 && (best == null || r.spareCapacity > best.spareCapacity)
							&& !r.nodeAddr.NodeId.Equals(request.nodeAddr.NodeId) && !request.blockList.Contains(r.nodeAddr.NodeId))
						{
							best = r;
						}
					}
				}
			}
			NodeIdAddressBind parent = best == null ? null : best.nodeAddr;
			log.Info("Pool: parent for " + request.nodeAddr + " in " + request.topic + ": " + parent);
			return new PossibleParentReplyEvent(Consts.SS_VERSION, parent, request.topic);
		}

		public void Dispose()
		{
			transport.Dispose();
		}
	}
}
