/*
 * Polls a SOAP service for control messages queued for this node, reschedules the parent channel
 * with the returned ttl, and parses each new message. Every raw XML string is fingerprinted by its
 * MD5 hex digest in a hashtable kept across calls, so a message returned again by a later poll is
 * skipped. Parent must be set before Receive gets a non-null response.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Pelbeza.Services.WebService;
using System.Reflection;
using Pelbeza.Services.ChannelManager.Channels;
using Pelbeza.Services.ChannelManager.Interfaces;
using System.Security.Cryptography;
using log4net;
using Pelbeza.Configuration;

namespace Pelbeza.Services.ChannelManager.Protocols
{
	/// <summary>
	/// Summary description for SoapClient.
	/// </summary>
	public class SoapClient : IAsyncProtocolClient
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private string pastryNodeId;
		public string PastryNodeId {
			get { return pastryNodeId; }
			set { pastryNodeId = value; }
		}
		
		private AsyncChannel parent = null;
		public AsyncChannel Parent {
			get { return parent; }
			set { parent = value; }
		}

		//keeps track of which messages we've received
		private System.Collections.Hashtable receivedMessageFingerprints = new System.Collections.Hashtable();
		
		
		public SoapClient()
		{
		}
		
		
		public ControlMessage[] Receive(string Uri) {
			ClientService clientService = new ClientService();
		   // The service address comes from configuration, keyed by the entry assembly's name.
		   clientService.Url=Pelbeza.Configuration.AppConfig.GetConfig.ReadString(System.Reflection.Assembly.GetEntryAssembly().GetName().Name+"/configuration/channel/soapservice", "");
			MessageResponse response;
			try {
				response = clientService.GetMessages(pastryNodeId);
			} catch(Exception ex) {
				log.Debug(ex.Message, ex);
				return null;
			}

			if (response != null) {
				// The ttl is passed as both schedule values, even when the response holds no
				// messages.
				Parent.Scheduler.ChangeScheduleTime(Parent, response.ttl, response.ttl);
			}
			
			if (response == null || response.messages == null) {
				log.Debug("SoapClient: No messages.");
				return null;
			}

			List<ControlMessage> result = new List<ControlMessage>();
			
			foreach (string xmlString in response.messages) {
				
				byte[] data = Encoding.UTF8.GetBytes(xmlString.ToCharArray()); // MD5CryptoServiceProvider.ComputeHash requires an array param
				byte[] md5hash = new MD5CryptoServiceProvider().ComputeHash(data);
				
				StringBuilder sb = new StringBuilder();
				// Each byte becomes two lowercase hex digits, so the 16-byte digest gives a
				// 32-character key.
				foreach (byte b in md5hash) sb.AppendFormat("{0:x2}",b);
				string md5sum = sb.ToString();
				
				// Fingerprints are never removed, so the table grows for the life of this client.
				if (receivedMessageFingerprints.ContainsKey(md5sum)) {
					continue;
				}
				
				ControlMessage msg = ControlMessage.FromXmlByteArray(data);
				receivedMessageFingerprints.Add(md5sum, msg);
				result.Add(msg);
			}
			// All duplicates give an empty array, not null.
			return result.ToArray();
		}
	}
}
