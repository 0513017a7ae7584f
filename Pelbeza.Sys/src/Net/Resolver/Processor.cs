/*
 * Answers DNS requests from a local table that maps host names to addresses, replying through the
 * IDNSServer it was built with. Only the first question is looked up. A match gets its mapped
 * address, and an unmatched name-pointer question gets this machine's address. Anything else,
 * including a request without questions, gets a name error.
 */
using System;
using System.Collections;
using System.Net;

namespace Pelbeza.Sys.Net.Resolver
{
	public class Processor : IDNSServerObserver
	{
		protected IDNSServer server;

		protected Hashtable hostMap = new Hashtable();

		public Processor(IDNSServer server)
		{
			this.server = server;
		}

		public void AddHostMap(string hostName, string hostAddress)
		{
			// Hashtable.Add throws on a host name that is already mapped, and IPAddress.Parse
			// throws on text that is not an address.
			hostMap.Add(hostName, IPAddress.Parse(hostAddress));
		}

		#region IDNSServerObserver Members

		public virtual void OnDNSRequest(string clientUrl, DNSMessage request)
		{
			if(request.header.nQuestions>0 && request.questions.Count>0)
			{
				DNSBodyMessage[] questions = new DNSBodyMessage[request.questions.Count];
				request.questions.CopyTo(questions);
				// The lookup is an exact, case-sensitive match on the question's name.
				IPAddress foundIP = (IPAddress)hostMap[questions[0].name];
				if( foundIP != null)
				{
					server.DNSReply( clientUrl, DNSMessage.CreateSimpleResponse(
						request.header.id,
						questions[0],
						Constants.ErrorFlag.noError,
						foundIP.GetAddressBytes(), null) );
				}
				else
				{
					//Name pointer for some device without host-name, we return this machine's address
					if(questions[0].type == Constants.RRType.namePointer)
					{
						IPHelper iphelper = new IPHelper();
						server.DNSReply( clientUrl, DNSMessage.CreateSimpleResponse(
							request.header.id,
							questions[0],
							Constants.ErrorFlag.noError,
							iphelper.LocalIP.GetAddressBytes(), null) );
					}
					else
					{
						server.DNSReply( clientUrl, DNSMessage.CreateSimpleResponse(
							request.header.id,
							questions[0],
							Constants.ErrorFlag.nameError, null, null) );
					}
				}
			}
			else
			{
				server.DNSReply( clientUrl, DNSMessage.CreateSimpleResponse(
					request.header.id,
					new DNSBodyMessage(),
					Constants.ErrorFlag.nameError, null, null) );
			}
		}
		#endregion
	}

}
