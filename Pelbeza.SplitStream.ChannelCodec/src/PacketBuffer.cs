using System;
using System.Collections;

namespace Pelbeza.SplitStream.ChannelCodec {
	/// <summary>
	/// Represents a group (packet) of blocks spanning all stripes.
	/// </summary>
	/// 
	public class PacketBuffer : RingoItem
	{
		#region Fields
		private static readonly log4net.ILog log 
			= log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private static int stripesCount = 0;				// Number of stripes to be used per packet
		public static int[] priorityVMCodecs; 	// VM Codec required to produce fec packets for each priority
		private int packetSize = 0;             // Size of a block of data
		private int stripesSize = 0;            // How much memory we need for all packets
		private int stripesDone = 0;            // Packet is ready when all packets in stripes are ready
		private int payloadDone = 0;
		private bool consumed = false;			// Marks if the packet buffer has already been delivered

		private int[] pktIndex;                 // Current status for block with id idx
		private DateTime[] pktArrivalTime;		// Arrival time for packet with id "idx"
		#endregion

		#region Public functions
		public int priority = 0;      			// importance level of each packet
		public byte[] stripes = null;      			// memory area with data of all packets

		public PacketBuffer()
		{
			// StripesCount is static and must be set before the first PacketBuffer is built; every
			// buffer sizes its per-stripe arrays from it.
			if (stripesCount < 1)
				throw new Exception("Invalid number of stripes specified. Current value: " + stripesCount + " Must be at least 1");
			
			//Codecs are created on demand by Recover and Encode
			if (priorityVMCodecs == null || priorityVMCodecs.Length != stripesCount)
				priorityVMCodecs = new int[stripesCount];
			pktIndex = new int[stripesCount];
			pktArrivalTime = new DateTime[stripesCount];
			
			Clean();
		}
		
		public override void Clean()
		{
			base.Clean ();
			// The tag holds the packet timestamp and must be zeroed on reuse.
			tag = 0;
			
			stripesDone = 0;
			payloadDone = 0;
			priority = 0;
			consumed = false;
			// Stripe data is kept across reuse and only cleared, so a pooled buffer keeps its
			// allocation until the packet size changes.
			if (stripes != null)
				Array.Clear(stripes, 0, stripesSize); //Required to guarantee no previous data in this packet
			Array.Clear(pktIndex, 0, stripesCount);
			Array.Clear(pktArrivalTime, 0, stripesCount);
		}

		#region Properties
		public int StripesDone
		{
			get {
				return stripesDone;
			}
			set {
				stripesDone = value;
			}
		}
		
		public static int StripesCount
		{
			get {
				return stripesCount;
			}
			set {
				stripesCount = value;
			}
		}
		public long Timestamp {
			get {
				return tag;
			}
			set {
				tag = value;
			}
		}
		public int Priority {
			get {
				return priority;
			}
			set {
				priority = value;
			}
		}
		public int PacketSize {
			get {
				return packetSize;
			}
		}
		public bool Consumed {
			get {
				return consumed;
			}
			set {
				consumed = value;
			}
		}
		#endregion
		
		/// <summary>
		/// Get the arrival time of the stripe packets. 
		/// </summary>
		/// <param name="stripesArrivalTime"></param>
		public void CopyStripesArrivalTime(DateTime[] stripesArrivalTime)
		{
			Array.Copy(pktArrivalTime, stripesArrivalTime,  stripesCount);
		}

		/// <summary>
		/// Get the arrival time of the stripe packet. 
		/// </summary>
		/// <param name="stripeIndex"></param>
		public DateTime GetStripeArrivalTime(int stripeIndex)
		{
		    return pktArrivalTime[stripeIndex];
		}
		
		/// <summary>
		/// Computes time required to receive all available stripes
		/// </summary>
		/// <returns>Time required to receive all available stripes</returns>
		public TimeSpan InterStripesDelay
		{
			get
			{
				// A zero arrival time means the stripe has neither arrived nor been marked
				// dropped, so it is excluded. With no stamped stripes the result is MinValue minus
				// MaxValue, a large negative span.
				DateTime zeroTime = new DateTime(0);
				DateTime startTime = DateTime.MaxValue;
				DateTime finalTime = DateTime.MinValue;
				
				for (int i = 0; i < stripesCount; i++)
				{
					if(startTime > pktArrivalTime[i] && !pktArrivalTime[i].Equals(zeroTime))
				    	startTime = pktArrivalTime[i];
					if (finalTime < pktArrivalTime[i] && !pktArrivalTime[i].Equals(zeroTime))
						finalTime = pktArrivalTime[i];
				}

				return (finalTime - startTime);
			}
		}
		
		/// <summary>
		/// Finds earliest usable stripe packet reception time
		/// </summary>
		/// <returns>Earliest usable stripe packet reception time</returns>
		public DateTime GetFirstStripeArrivalTime()
		{
			DateTime zeroTime = new DateTime(0);
			DateTime startTime = DateTime.MaxValue;
				
			// Returns DateTime.MaxValue when no stripe has a stamp.
			for (int i = 0; i < stripesCount; i++)
			{
				if(startTime > pktArrivalTime[i] && !pktArrivalTime[i].Equals(zeroTime))
				    startTime = pktArrivalTime[i];
			}

			return startTime;
		}
		
		/// <summary>
		/// Computes time required to receive each stripe packet, where first 
		/// used packet has delay zero and the slowest received stripe as a new
		/// reference for the delays. 
		/// </summary>
		/// <returns>List with each stripe arrival delay</returns>
		public int[] GetStripeLatencies()
		{
			// The result always holds 16 entries whatever StripesCount is, so StripesCount above
			// 16 overflows it. Entries past StripesCount stay 0.
			int[] 		result			= new int[16];
			DateTime	firstArrivalTime = GetFirstStripeArrivalTime();
			
			for (int i = 0; i < stripesCount; i++)
			{
				// Unstamped stripes hold time zero, which gives a negative delay and is reported
				// as -1.
				TimeSpan stripArrivalDelay 	= GetStripeArrivalTime(i) - firstArrivalTime;
				int  	stripDelay			= (int)stripArrivalDelay.TotalMilliseconds;
				
				//Negative values are an invalid time interval, some packets may use old timestamps (after fastforward, rewind, etc)
				if (stripDelay >= 0)
					result[i] = stripDelay;
				else
					result[i] = -1;
			}

			return result; 
		}

		public bool AddPacket(int stripeIndex, byte[] payload, int packetSize)
		{
			if (packetSize == 0)
				return false;

			// A different block size discards everything collected so far and starts over. For
			// example, 4 stripes of 188 bytes make a 752-byte buffer.
			if (this.packetSize != packetSize)
			{
				log.Debug("Packet size changed reallocating buffer. ts: " + tag +
				          " Current: " + this.packetSize + " new: " + packetSize);
				
				this.packetSize = packetSize;
				this.stripesSize = stripesCount * packetSize;
				stripes = new byte[stripesSize];

                this.stripesDone = 0;
				this.payloadDone = 0;
                Array.Clear(pktIndex, 0, stripesCount); //Mark all stripes as invalid(not received yet)
				Array.Clear(pktArrivalTime, 0, stripesCount); //Mark all stripes as invalid(not received yet)
			}
			// Stripe status codes: 0 is missing, 1 is recovered, 2 is received, and 3 or more is
			// dropped.
			if (pktIndex[stripeIndex] != 0)
			{
				//This packet has already being received, probably a duplicate. Don't do anything.
				return false;
			}
			
			pktArrivalTime[stripeIndex] = DateTime.Now;
			Array.Copy(payload, 0, stripes, stripeIndex * packetSize, packetSize);
			pktIndex[stripeIndex] = 2;
			stripesDone++;
			
			// Stripes below priority carry payload; the rest carry FEC data.
			if (stripeIndex < priority)
				payloadDone++;

			return true;
		}
		
		/// <summary>
		/// A dropped mark is added to the status, so marking a stripe twice raises it from 3 to 6.
		/// It still counts as not received, and a later AddPacket for it is rejected as a
		/// duplicate.
		/// </summary>
		public void MarkDroppedPacket(int stripeIndex)
		{
			if (pktIndex[stripeIndex] == 2)
			{
				//Packet already received, leave it as it is
			}
			else
			{
				pktArrivalTime[stripeIndex] = DateTime.Now;
				//Mark this packet as dropped
				pktIndex[stripeIndex] += 3;
			}
		}

		/// <summary>
		/// Check if everything is ready for this packet
		/// </summary>
		/// <returns>True if stripesDone is equal to stripesCount</returns>
		public bool IsCompleted() 
		{
			return (stripesDone == stripesCount);
		}
						
		/// <summary>
		/// Check if the payload is ready for this packet
		/// </summary>
		/// <returns>True if priority is equal to payloadDone</returns>
		public bool IsPayloadReady() 
		{
			return (payloadDone == priority);
		}
						
		/// <summary>
		/// Check if this packet has enough packets to be recovered
		/// </summary>
		/// <returns>True if priority is lesser than or equal to stripesDone</returns>
		public bool CanBeRecovered() 
		{
			return (stripesDone >= priority);
		}

		/// <summary>
		/// Check if stripe stripeId was recovered by the FEC layer
		/// </summary>
		/// <param name="stripeId">Target stripe id</param>
		/// <returns>True if stripe was recovered by the FEC layer</returns>
		public bool IsRecovered(int stripeId)
		{
			// Only a status of 1 counts as recovered; this method never sets that status itself.
			return (pktIndex[stripeId] == 1);
		}
		
		/// <summary>
		/// Return the encoder/decoder for a specific priority, create one if needed
		/// </summary>
		public int GetVMCodecForPriority(int priority)
		{
			int code;
			
			//No need for a codec, assembler will transparently copy ByteBuffers. Don't waste time creating and configuring a decoder, which could also fail.
			if (!Parameters.vmCodecEnabled)
			{
				return 0;
			}

			// Codecs are cached per priority in a static array, so every PacketBuffer shares them.
			// A constructor replaces the array only when the number of stripes changes.
			code = priorityVMCodecs[priority];
			if (code == 0)
				priorityVMCodecs[priority] = code = VMCodec.vm_new(priority, stripesCount);
			
			return code;
		}

		
		/// <summary>
		/// Recover payload from fec packets
		/// </summary>
		public bool Recover() 
		{
			// Payload already complete. Otherwise decoding needs at least priority stripes of any
			// kind.
			if (payloadDone == priority)
				return true;

			if (stripesDone < priority)
				return false;

			int code = GetVMCodecForPriority(priority);
			if (code == 0)
			{
				return false;
			}
			
			log.Debug("Recovering payload packets. ts: " + tag + " stripes(" + (priority - payloadDone) + ") " + GetMissingPayloadStripesAsString());
			
			if (VMCodec.vm_decode_single_block(code, stripes, pktIndex, packetSize) == 0)
			{
				log.Warn("Packet recovery failed! ts: " + tag);
				return false;
			}
			else
			{
				// On success every missing payload stripe counts as done. Dropped stripes among
				// them are still counted only once, because they were never added to stripesDone.
				stripesDone += (priority - payloadDone);
				payloadDone += (priority - payloadDone);
			}
			
			return true;
		}
		
		/// <summary>
		/// If this packet has enough stripes, encode missing fec packets
		/// </summary>
		public bool Encode() 
		{
			// FEC stripes can only be generated once all payload stripes are present, either
			// received or recovered.
			if (stripesDone == stripesCount)
				return true;
			
			if (payloadDone < priority)
				return false;
			
			int code = GetVMCodecForPriority(priority);
			if (code == 0)
			{
				return false;
			}

			log.Debug("Generating missing FEC packets ts: " + tag + " stripes(" + (stripesCount - stripesDone) + ") " + GetMissingStripesAsString());
			
			//Encoder is fast enough so calculate the whole stripes segment
			VMCodec.vm_encode_single_block(code, stripes, pktIndex, packetSize);
			// The encoder fills every remaining stripe, so the buffer is then complete.
			stripesDone = stripesCount;
			
			return true;
		}

		/// <summary>
		/// Get the size of payload
		/// </summary>
		/// <returns></returns>
		public int GetPayloadSize()
		{
			// The payload is the first priority stripes placed back to back. For example, priority
			// 3 with 188-byte blocks gives 564 bytes.
			return packetSize * priority;
		}
		/// <summary>
		/// Copy priority number of packets, alligned, into the destination buffer, starting from the given index
		/// </summary>
		/// <param name="destination"></param>
		/// <param name="index"></param>
		public void GetPayload(byte[] destination, int index)
		{
			// Nothing is copied while no stripe has arrived, because the buffer is allocated on
			// the first AddPacket.
			if (stripes != null)
				Array.Copy(stripes, 0, destination, index, packetSize * priority);
		}
		
		/// <summary>
		/// Return the data for this stripe packet
		/// </summary>
		/// <param name="stripeId"></param>
		/// <returns></returns>
		public byte[] GetStripePacket(int stripeId)
		{
			byte[] packet = new byte[packetSize];
			// Throws if stripes is still null, meaning no packet has been added yet.
			Array.Copy(stripes, stripeId * packetSize, packet, 0, packetSize);
			
			return packet;
		}

		/// <summary>
		/// Create an index with missing packets/stripes for this packet buffer.
		/// </summary>
		/// <returns>An index with missing packets/stripes for this buffer.</returns>
		public ArrayList GetMissingStripes()
		{
			ArrayList missingPackets = new ArrayList();
		
			for(int i = 0; i < pktIndex.Length; i++)
			{
				// Only status 0 is listed as missing; dropped stripes (3 or more) are left out.
				if (pktIndex[i] == 0)
					missingPackets.Add(i);
			}
			
			return missingPackets;
		}
		
		/// <summary>
		/// Copy the status of each stripe of this packet buffer into the given array.
		/// </summary>
		public void GetMissingStripesAsByteArray(int[] missingStripes)
		{
			pktIndex.CopyTo(missingStripes, 0);
		}
		
		/// <summary>
		/// Return a string containing the ids of all missing packets in this fecId/physId.
		/// </summary>
		/// <returns></returns>
		public string GetMissingStripesAsString()
		{
			string missingPacketsString = "";
		
			for(int i = 0; i < pktIndex.Length; i++)
			{
				if (pktIndex[i] == 0)
					missingPacketsString = missingPacketsString + i + ", ";
			}
			
			return missingPacketsString;
		}
		
		/// <summary>
		/// Return a string containing the ids of all missing payload packets in this fecId/physId.
		/// </summary>
		/// <returns></returns>
		public string GetMissingPayloadStripesAsString()
		{
			string missingPacketsString = "";
		
			for(int i = 0; i < priority; i++)
			{
				if (pktIndex[i] == 0)
					missingPacketsString = missingPacketsString + i + ", ";
			}
			
			return missingPacketsString;
		}

		/// <summary>
		/// Return a string containing the ids of all recovered packets in this fecId/physId.
		/// </summary>
		/// <returns></returns>
		public string GetRecoveredStripesAsString()
		{
			string missingPacketsString = "";
		
			for(int i = 0; i < pktIndex.Length; i++)
			{
				if (pktIndex[i] == 1)
					missingPacketsString = missingPacketsString + i + ", ";
			}
			
			return missingPacketsString;
		}
		
		/// <summary>
		/// Return a descriptive string containing the packet information.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			if (IsPayloadReady())
			{
				if (stripesDone == stripesCount)
					return "Completed, ts: " + tag + ", packets recovered: "  + GetRecoveredStripesAsString();
				else
					return "Completed, ts: " + tag + ", FEC Stripes missing: " + GetMissingStripesAsString();
			}
			else
				return "NOT completed, ts: " + tag + ", Stripes missing(" + (stripesCount - stripesDone) + ") " + GetMissingStripesAsString();
		}
		#endregion
	}
}
