using System;
using System.Collections;
using System.Reflection;
using log4net;

namespace prironix
{
	// This class is used to reconstruct received payloads, and must hold those tiles in
	// memory until the full message is obtained.
	// Whenever a single message is complete, the method returns its assembled bytes.
	public class MessageAssembler
	{
		protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private ArrayList constructedMessage;
		private System.DateTime lastPayloadReceived;

		private bool gotFirst;
		private bool gotLast;

		private bool waitingForNext;

		private int numReceived;
		private int blanksToFill;

		public MessageAssembler()
		{
			Reset();
		}

		public void Reset()
		{
			constructedMessage = new ArrayList();
			lastPayloadReceived = DateTime.Now;

			gotFirst = false;
			gotLast = false;
			waitingForNext = true;

			numReceived = 0;
			blanksToFill = 0;
		}

		private bool TimedOut()
		{
			if (lastPayloadReceived < DateTime.Now.Subtract(new TimeSpan(3000*10000)))
				return true;
			else
				return false;
		}

		// DON'T DELETE OUT OF SEQUENCE PACKETS!
		public byte[] Reconstruct(int currPos, int type, byte[] payload)
		{
			lock (payload)
			{
                try
                {
					if ((type == 3 || type == 2) && (currPos < 0 || currPos > 65535))
					{
						log.Warn("A payload with an out of range position was received and has been ignored.");
						return null;
					}

					if (waitingForNext)
						waitingForNext = false;
					else
					{
						if (TimedOut())
						{
							if (gotFirst && gotLast && blanksToFill == 0)
							{
								gotFirst = true;
							}
							log.Info("A message has timed out and the assembler has been reset.");
							Reset();
						}
					}
					lastPayloadReceived = DateTime.Now;

					int anotherpage = (numReceived / 65535);
					currPos = currPos + (65535 * anotherpage);
					numReceived++;

					if (type == 1)
					{
						if (gotFirst)
						{
							// Check to see if this packet is the same type as the others.
							// If it isn't, then we have to assume we got the first packet of a new message and hence we need
							// to reset, and then allow the code to add the first packet in.
							byte[] comparison = (byte[])constructedMessage[0];
							bool same = true;
							for (int i = 0; ((i < comparison.Length) && (same)); i++)
							{
								if (comparison[i] != payload[i])
									same = false;
							}

							if (!same)
								Reset();
						}

						if (constructedMessage.Count > 0)
						{
							if (constructedMessage[0] == null)
								blanksToFill--;
							constructedMessage[0] = payload;
						}
						else
							constructedMessage.Add(payload);
						gotFirst = true;
					}
					else if (type == 3 || type == 2)
					{
						if (constructedMessage.Count == currPos)
							constructedMessage.Add(payload);
						else if (constructedMessage.Count > currPos)
						{
							if (constructedMessage[currPos] == null)
								blanksToFill--;
							constructedMessage[currPos] = payload;
						}
						else
						{
							for (int ctr = constructedMessage.Count; ctr < currPos; ctr++)
							{
								constructedMessage.Add(null);
								blanksToFill++;
							}
							constructedMessage.Add(payload);
						}

						if (type == 2)
							gotLast = true;
					}

					// Check to see if we've got all pieces, and return for dispatching if we have!
					if (gotFirst && gotLast && blanksToFill == 0)
					{
						// Figure out the total length of our new message
						int totalLength = 0;
						foreach (byte[] bitsandpieces in constructedMessage)
							totalLength = totalLength + bitsandpieces.Length;

						byte[] localbuffer = new byte[totalLength];
						int copyingTo = 0;
						// Go through the list of byte arrays
						foreach (byte[] bitsandpieces in constructedMessage)
						{
							// Then copy them into the new array
							System.Buffer.BlockCopy(bitsandpieces, 0, localbuffer, copyingTo, bitsandpieces.Length);
							copyingTo = copyingTo + bitsandpieces.Length;
						}

						// Reset the constructedMessage variable and hand the message back
						Reset();
						return localbuffer;
					}
					return null;
                }
                catch (Exception e)
                {
                    log.Error("An unhandled exception was thrown while the udpcomms was running.", e);
					Reset();
					return null;
                }
			}
		}

	}
}
