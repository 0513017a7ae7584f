/*
 * Lets two nodes replace the topic and application identifier at the head of each SplitStream
 * publish packet with a one-byte reference number. The sender allocates a number for each
 * topic/application pair. It sends the full header with that number until the peer's agree packet
 * arrives. After that, while the number is used at least every five seconds, only that byte is
 * written. The receiver records numbers learned from full headers and answers each with an agree
 * packet. It reports unknown numbers back, so the sender frees them and starts over.
 */
using System;
using System.Collections;
using System.Net;
using System.Threading;
using System.IO;
using System.Reflection;

using AnnealingStream;
using Pelbeza.SplitStream.Provider;

namespace prironix
{
    /// <summary>
    /// Summary description for SpecialEventHelper.
    /// </summary>
    internal class SpecialEventHelper
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        // For receiving
        private Hashtable INnumberToTopicAppBind;

        // For Sending
        private ArrayList OUTnumbersInUse;
        /// <summary>
        /// Numbers the peer has confirmed with an agree packet; only these may be sent as a bare
        /// byte.
        /// </summary>
        private ArrayList OUTnumbersAgreed;
        /// <summary>
        /// Maps each TopicIdApplicationIdBind pair to its allocated number; an entry stays until
        /// the peer reports the number unknown.
        /// </summary>
        private Hashtable OUTtopicAppNumberBind;
        /// <summary>
        /// Number to the DateTime of its last agree packet or compact send, checked against the
        /// five-second agreement window.
        /// </summary>
        private Hashtable OUTnumbersLastUsed;

        /// <summary>
        /// Socket, endpoint and node IDs used only for the agree and unknown-number replies this
        /// helper sends itself.
        /// </summary>
        private MultiSocketServer mySocket;
        private string myNodeId;
        private string epNodeId;
        private IPEndPoint sendEP;

        /// <summary>
        /// INnumberToTopicAppBind holds the numbers learned from the peer, the receiving
        /// counterpart of OUTtopicAppNumberBind.
        /// </summary>
        public SpecialEventHelper(MultiSocketServer sock, IPEndPoint sendEP, string mNID, string eNID)
        {
            OUTnumbersInUse = new ArrayList();
            OUTnumbersAgreed = new ArrayList();
            OUTnumbersLastUsed = new Hashtable();
            INnumberToTopicAppBind = new Hashtable();
            OUTtopicAppNumberBind = new Hashtable();

            mySocket = sock;
            myNodeId = mNID;
            epNodeId = eNID;
            this.sendEP = sendEP;
        }

        /// <summary>
        /// Replies sent after this call go to the new endpoint; agreed numbers and bindings are
        /// kept.
        /// </summary>
        public void UpdateEndPoint(IPEndPoint newEP)
        {
            this.sendEP = newEP;
        }

        /// <summary>
        /// Returns the number already bound to the pair, or allocates one; 0 means none could be
        /// allocated.
        /// </summary>
        private int GetSpecialReferenceNumber(TopicId topic, string applicationString)
        {
            TopicIdApplicationIdBind tb = new TopicIdApplicationIdBind(topic, applicationString);
            if(OUTtopicAppNumberBind.Contains(tb))
            {
                return (int)OUTtopicAppNumberBind[tb];
            }
            return AssignSpecialReferenceNumber(topic, applicationString);
        }

        private int AssignSpecialReferenceNumber(TopicId topic, string applicationString)
        {
            int assigned = GetFreeNumber();
            // A 0 result is not bound, so each later publish for the pair tries to allocate again.
            if( assigned != 0 )
            {
                TopicIdApplicationIdBind toBind = new TopicIdApplicationIdBind(topic, applicationString);
                OUTtopicAppNumberBind.Add(toBind, assigned);
            }
            return assigned;
        }

        /// <summary>
        /// Reserves the lowest number from 1 to 254 not yet in OUTnumbersInUse; with 1, 2 and 4 in
        /// use it returns 3. 0 is never handed out, because a leading 0 byte marks a full-header
        /// packet.
        /// </summary>
        private int GetFreeNumber()
        {
            Monitor.Enter(OUTnumbersInUse);
            try
            {
                if (OUTnumbersInUse.Count >= CommsConsts.MAX_REF_NUMBER)
                {
                    return 0;
                }

                for (int i = 1; i < CommsConsts.MAX_REF_NUMBER; i++)
                {
                    if (!OUTnumbersInUse.Contains(i))
                    {
                        OUTnumbersInUse.Add(i);
                        return i;
                    }
                }
                return 0;
            }
            finally
            {
                Monitor.Exit(OUTnumbersInUse);
            }
        }

        private bool CheckIfAgreed(int refNum)
        {
            // Agreement holds only if the peer confirmed the number and it was used less than 5
            // seconds ago: 50,000,000 ticks of 100 ns each.
            if (OUTnumbersAgreed.Contains(refNum) && OUTnumbersLastUsed.Contains(refNum)
                && DateTime.Now.Ticks - ((DateTime)OUTnumbersLastUsed[refNum]).Ticks < 50000000L) // 5 seconds
            {
                return true;
            }
            else
            {
                // An expired agreement is dropped but the number stays bound. The next packets
                // carry the full header again with the same number, and the peer's fresh agree
                // packet renews it.
                if (OUTnumbersAgreed.Contains(refNum))
                {
                    OUTnumbersAgreed.Remove(refNum);
                    OUTnumbersLastUsed.Remove(refNum);
                }
                return false;
            }
        }

        private void MapReferenceNumberToTopicAppBind(int refNum, TopicId topic, string appId)
        {
            // Indexer assignment overwrites any earlier pair stored for the same number.
            INnumberToTopicAppBind[refNum] = new TopicIdApplicationIdBind(topic, appId);
        }

        // Subscribes with a TopicId and a Service => Asks other nodes if they have agreed to replacing the outgoing header with a special
        // reference number. If the other is not aware of this, a request is sent for the other node to agree. A response is the given
        // back to let us know that the special refererence number has been accepted by the other node.
        // This function returns the packet to send for the given topic and service combination.
        public byte[] CreatePacket(PublishEvent obj)
        {
            int refNum;
            bool agreed = false;
            // Allocation and the agreement check take the same lock as ACKReceived and
            // ReceivedUnknownError. GetFreeNumber takes it again, which Monitor allows on the same
            // thread.
            lock (OUTnumbersInUse)
            {
                refNum = GetSpecialReferenceNumber(obj.topic, obj.ApplicationId);
                if (refNum != 0)
                {
                    agreed = CheckIfAgreed(refNum);
                    if (agreed)
                    {
                        // Each compact send restarts the five-second window, so a steadily used
                        // number stays agreed.
                        OUTnumbersLastUsed[refNum] = DateTime.Now;
                    }
                }
            }
            return CreatePacket(refNum, agreed, obj);
        }

        /// <summary>
        /// Layout is either the number byte alone, or a 0 byte, the number, topic length, topic
        /// bytes and length-prefixed application string. Then come the Int64 time, the priority
        /// byte, the stripe byte and the payload. An agreed packet with a 100-byte payload is 1 + 8
        /// + 1 + 1 + 100 = 111 bytes.
        /// </summary>
        private byte[] CreatePacket(int refNum, bool agreed, PublishEvent obj)
        {

            // TimeInterval
            long ti = ((SplitEvent)obj.Payload).time;

            MemoryStream tiMS = new MemoryStream();
            BinaryWriter tiBW = new BinaryWriter(tiMS);
            tiBW.Write(ti);
            byte[] tiBuff = tiMS.ToArray();
            // Priority
            byte priority = ((SplitEvent)obj.Payload).priority;

            // Primary stripe number
            byte primStrNum = ((SplitEvent)obj.Payload).stripenum;

            // Node message
            byte[] payload = ((SplitEvent)obj.Payload).payload;

            // Now build the packet
            MemoryStream ms = new MemoryStream();
            if (agreed)
            {
                ms.WriteByte((byte)refNum);
            }
            else
            {
                TopicId topic = obj.topic;
                string appId = obj.ApplicationId;
                byte[] topidBytes = topic.ToByteArray();

                MemoryStream msTemp = new MemoryStream();
                BinaryWriter bwTemp = new BinaryWriter(msTemp);
                bwTemp.Write(appId);
                byte[] appIdBytes = msTemp.ToArray();
                // The leading 0 tells Reconstruct that a full header follows; a number byte of 0
                // after it asks for no agreement.
                ms.WriteByte(0);
                ms.WriteByte((byte)refNum);
                ms.WriteByte((byte)topidBytes.Length);
                ms.Write(topidBytes, 0, topidBytes.Length);
                ms.Write(appIdBytes, 0, appIdBytes.Length);

            }
            // BinaryWriter writes the time as eight little-endian bytes, which ReadInt64 in
            // Reconstruct reads back.
            ms.Write(tiBuff, 0, tiBuff.Length);
            ms.WriteByte(priority);
            ms.WriteByte(primStrNum);
            ms.Write(payload, 0, payload.Length);

            return ms.ToArray();
        }

        // Called when a SplitStream generic message packet arrives
        // This is used by SplitStream to build a publish event
        public PublishEvent Reconstruct(byte[] message, NodeIdAddressBind from)
        {
            try
            {
                if (from == null) return null;
                MemoryStream ms = new MemoryStream(message);
                BinaryReader br = new BinaryReader(ms);
                TopicId topic = null;
                string appId = null;
                // An empty message gives -1 here and falls into the full-header branch, where the
                // failing read is caught below and null is returned.
                int refNum = ms.ReadByte();

                if (refNum > 0)
                {
                    if (INnumberToTopicAppBind.Contains(refNum))
                    {
                        topic = ((TopicIdApplicationIdBind)INnumberToTopicAppBind[refNum]).topic;
                        appId = ((TopicIdApplicationIdBind)INnumberToTopicAppBind[refNum]).app;
                    }
                    else
                    {
                        // The event is dropped and the sender is told the number is unknown. The
                        // sender then frees the number and later sends a full header.
                        SendUnknownReferenceError(refNum);
                        return null;
                    }
                }
                else
                {
                    // Reads the layout CreatePacket writes after its 0 byte: number, topic length,
                    // topic bytes, application string.
                    refNum = ms.ReadByte();
                    int topicIdLength = ms.ReadByte();
                    byte[] topicIDBytes = new byte[topicIdLength];
                    ms.Read(topicIDBytes, 0, topicIdLength);
                    topic = new TopicId();
                    ((NodeId)topic).ReadFromByteArr(topicIDBytes);
                    appId = br.ReadString();
                    if (refNum > 0) // this message does not require sending to agree if refNum = 0 as it is not going to be using a special reference number
                    {
                        MapReferenceNumberToTopicAppBind(refNum, topic, appId);
                        // The agree reply lets the sender switch to bare-number packets for this
                        // pair.
                        SendACK(refNum, topic, appId);
                    }
                }

                // Time Interval
                long tInterval = br.ReadInt64();

                // Priority
                byte priority = (byte)ms.ReadByte();

                // Primary Stripe
                byte primStripe = (byte)ms.ReadByte();

                // Node message
                byte[] nodemsg = new byte[ms.Length - ms.Position];
                ms.Read(nodemsg, 0, (int)(ms.Length - ms.Position));

                // Build the split event
                SplitEvent pe = new SplitEvent(tInterval, primStripe);
                pe.priority = priority;
                pe.payload = nodemsg;

                // Now build the publish event to send back
                PublishEvent sobj = new PublishEvent(topic, pe);
                sobj.ApplicationId = appId;
                sobj.Source = from;

                return sobj;
            }
            catch (Exception e)
            {
                log.Error(e);
                return null;
            }
        }

        /// <summary>
        /// Agree packet: a common header of type TYPE_SPLITSTREAM_PUBLISH_EVENT_AGREE, then the
        /// number, topic length, topic bytes and application string, which is the layout
        /// ACKReceived parses.
        /// </summary>
        private void SendACK(int refNum, TopicId topic, string appId)
        {
            MemoryStream ms = new MemoryStream();
            byte[] commonheader = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, VersionCommsConsts.TYPE_SPLITSTREAM_PUBLISH_EVENT_AGREE, false);
            ms.Write(commonheader, 0, commonheader.Length);
            ms.WriteByte((byte)refNum);
            byte[] topicBytes = topic.ToByteArray();
            ms.WriteByte((byte)topicBytes.Length);
            ms.Write(topicBytes, 0, topicBytes.Length);
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write(appId);
            mySocket.Send(ms.ToArray(), sendEP);
        }

        // Called when a packet for agreeing a reference number arrives
        // This packet is sent when the sending node have requested to use a special reference number
        // so assume that sending has been completed at this point
        public void ACKReceived(byte[] packet, int packetLength)
        {
            // Locks on the same list as the number allocator, so all of this helper's tables
            // change under one lock.
            Monitor.Enter(OUTnumbersInUse);
            try
            {
                // The 36-byte offset skips the common header: COMMON_HEADER_LENGTH is 288 bits,
                // and 288 / 8 = 36.
                MemoryStream ms = new MemoryStream(packet, 36, packetLength - 36, false);
                BinaryReader br = new BinaryReader(ms);
                int refNum = ms.ReadByte();
                int topicIdLength = ms.ReadByte();
                byte[] topicIDBytes = new byte[topicIdLength];
                ms.Read(topicIDBytes, 0, topicIdLength);
                TopicId topic = new TopicId();
                ((NodeId)topic).ReadFromByteArr(topicIDBytes);
                string appId = br.ReadString();
                TopicIdApplicationIdBind tb = new TopicIdApplicationIdBind(topic, appId);
                if (OUTtopicAppNumberBind.Contains(tb))
                {
                    // Only an agree packet matching the pair's current number counts; one for a
                    // number since freed or rebound is ignored.
                    if (((int)OUTtopicAppNumberBind[tb]).Equals((int)refNum))
                    {
                        if (!OUTnumbersAgreed.Contains((int)refNum))
                        {
                            OUTnumbersAgreed.Add((int)refNum);
                        }
                        // The timestamp starts the five-second window that CheckIfAgreed tests.
                        OUTnumbersLastUsed[(int)refNum] = DateTime.Now;
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Problem with Splitstream publish special channel agreement packet.", e);
            }
            finally
            {
                Monitor.Exit(OUTnumbersInUse);
            }
        }

        /// <summary>
        /// Unknown-number packet: a common header of type TYPE_SPLITSTREAM_PUBLISH_EVENT_UNKNOWN,
        /// followed by the single number byte that ReceivedUnknownError reads.
        /// </summary>
        private void SendUnknownReferenceError(int refNum)
        {
            MemoryStream ms = new MemoryStream();
            byte[] commonheader = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, VersionCommsConsts.TYPE_SPLITSTREAM_PUBLISH_EVENT_UNKNOWN, false);
            ms.Write(commonheader, 0, commonheader.Length);
            ms.WriteByte((byte)refNum);
            mySocket.Send(ms.ToArray(), sendEP);
        }

        // Called when a packet is received to say that the server does not have the used special reference number
        // Therefore, this will request to use this again
        public void ReceivedUnknownError(byte[] packet, int packetLength)
        {
            Monitor.Enter(OUTnumbersInUse);
            try
            {
                MemoryStream ms = new MemoryStream(packet, 36, packetLength - 36, false);
                int refNum = ms.ReadByte();
                // The number is released from all three number tables so that GetFreeNumber can
                // hand it out again.
                OUTnumbersInUse.Remove(refNum);
                OUTnumbersAgreed.Remove(refNum);
                OUTnumbersLastUsed.Remove(refNum);
                TopicIdApplicationIdBind tb = null;
                // No reverse table exists, so the bound pair is found by scanning keys. The loop
                // breaks before removing, because a Hashtable cannot change during enumeration.
                foreach (TopicIdApplicationIdBind tib in OUTtopicAppNumberBind.Keys)
                {
                    if ((int)OUTtopicAppNumberBind[tib] == refNum)
                    {
                        tb = tib;
                        break;
                    }
                }
                // With the binding gone, the next CreatePacket for the pair allocates anew and
                // sends the full header, restarting agreement.
                if (tb != null) OUTtopicAppNumberBind.Remove(tb);
            }
            catch (Exception e)
            {
                log.Error("Problem with Splitstream publish special channel unknown reference packet.", e);
            }
            finally
            {
                Monitor.Exit(OUTnumbersInUse);
            }
        }
    }
}
