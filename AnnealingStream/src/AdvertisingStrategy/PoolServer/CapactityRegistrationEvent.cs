/*
 * Periodically advertises this junction's spare capacity to a pool server.
 * CapactityRegistrationEvent.Deliver builds a CapacityRegistrationData record for the stripe being
 * forwarded and serializes it with FastFormatter. It then hands the pool URL and those bytes to a
 * thread-pool worker, SendRequest, which wraps them in a DNS request sent over an HTTP transport.
 * Deliver always reschedules itself one interval later, so the loop keeps running whether or not a
 * registration was sent.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Reflection;
using log4net;

using Pelbeza.Sys.Net.Resolver;
using Pelbeza.Sys.FastSerializer;

namespace AnnealingStream.AdvertisingStrategy.PoolServer
{
	/// <summary>
	/// The write order in GetObjectData and the read order in the deserializing constructor must
	/// stay identical: version, topic, node address, spare capacity, expiry.
	/// </summary>
	[Serializable]
	public class CapacityRegistrationData : IFastSerializable 
	{	
		public CapacityRegistrationData(TopicId topic, NodeIdAddressBind nodeAddr, 
			int spareCapacity, long expireTime)
		{
			this.version = Consts.SS_VERSION;
			this.topic = topic;
			this.nodeAddr = nodeAddr;
			this.spareCapacity = spareCapacity;
			this.expireTime = expireTime;
		}

		public void GetObjectData(FastSerializationInfo info, 
			System.Runtime.Serialization.StreamingContext context)
		{
			SerializationWriter writer = SerializationWriter.GetWriter();
			writer.Write(this.version);
			writer.WriteObject(this.topic);
			writer.WriteObject(this.nodeAddr);
			writer.Write(this.spareCapacity);
			writer.Write(this.expireTime);
			writer.AddToInfo(info, "CapacityRegistrationData");
		}

		public CapacityRegistrationData(FastSerializationInfo info, 
			System.Runtime.Serialization.StreamingContext context)
		{
			SerializationReader sr = SerializationReader.GetReader(info, "CapacityRegistrationData");
			this.version = sr.ReadInt32();
			this.topic = (TopicId)sr.ReadObject(typeof(TopicId));
			this.nodeAddr = (NodeIdAddressBind)sr.ReadObject(typeof(NodeIdAddressBind));
			this.spareCapacity = sr.ReadInt32();
			this.expireTime = sr.ReadInt64();
		}

		public int version;
		public TopicId topic;
		public NodeIdAddressBind nodeAddr;
		public int spareCapacity;
		public long expireTime;
	}

	public class CapactityRegistrationEvent: Event
	{
		static ILog log = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		public DNSClient client;

		public CapactityRegistrationEvent()
		{
			client = new DNSClient();
			client.Formatter = new TextFormatter();
			client.Parser = new TextParser();
			client.Transport = new HttpClientBase();
			client.onReplyEvent += new DNSRelpyEvent(client_onReplyEvent);
		}

		public override void Deliver(Application app, Node node)
		{
			StripeJunction stripeJunction = (StripeJunction)app;

			// Registration happens only while the advertising strategy is running and the
			// forwarded stripe has a non-null, non-empty pool URL; otherwise this round sends
			// nothing, but the event is still rescheduled below.
			if (stripeJunction.advertisingStrategy.IsRunning(stripeJunction.state))
			{
				if(		(stripeJunction.forwardingStrategy.StripeToForward().PoolUrl != null) 
					&& 	(stripeJunction.forwardingStrategy.StripeToForward().PoolUrl != String.Empty))
				{
					// The expiry passed here is the registration interval constant itself, not the
					// current time plus that interval.
					CapacityRegistrationData capData = 
						new CapacityRegistrationData(
								stripeJunction.forwardingStrategy.StripeToForward(), 
								stripeJunction.state.NodeIdAddressBind, 
								stripeJunction.SpareCapacity, 
								Consts.CAPACITY_REGISTRATION_INTERVAL);

					MemoryStream ms = new MemoryStream();
					ms.Seek(0, SeekOrigin.Begin);
					FastFormatter ff = new FastFormatter();
					ff.Serialize(ms, capData);

					// The worker callback takes a single object, so the URL goes at index 0 and
					// the payload at index 1; SendRequest casts them back in that order.
					ArrayList list = new ArrayList();
					list.Add(stripeJunction.forwardingStrategy.StripeToForward().PoolUrl);
					list.Add(ms.ToArray());
					// The query runs on a pool thread so the network round trip does not hold up
					// event delivery.
					ThreadPool.QueueUserWorkItem(new WaitCallback(this.SendRequest), list);
				}
			}
			// Rescheduling this same instance keeps one DNSClient and its reply handler for the
			// whole life of the loop.
			stripeJunction.state.InternalEventDelay(this, 
				Consts.CAPACITY_REGISTRATION_INTERVAL, stripeJunction);
		}

		internal void SendRequest(object data)
		{
			try
			{
				ArrayList list = (ArrayList)data;
				client.DNSQuery((string)list[0],
					DNSMessage.CreateSimpleRequest("beta.broadcast.example", (byte[])list[1]));
			}
			catch (Exception e)
			{	
				// Failures are logged and swallowed because an unhandled exception on a
				// thread-pool worker would end the process.
				log.Error("Error in SendRequest.", e);
			}
		}

		internal void client_onReplyEvent(string source, DNSMessage response)
		{
			byte[] buf;
			lock(this)
			{
				buf = ((DNSBodyMessage2)response.additionals[0]).userData;
			}
		}
	}
}
