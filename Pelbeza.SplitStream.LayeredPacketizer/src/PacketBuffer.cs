/*
 * Gathers the fixed-size stripe packets of one timestamp into one contiguous byte array for reuse
 * in a ring. Per-stripe state lives in pktIndex (0 missing, 2 arrived, positive multiples of 3
 * marked dropped), and pktArrivalTime feeds the delay and latency statistics. Clean resets an
 * instance between uses.
 */
using System;

namespace Pelbeza.SplitStream.LayeredPacketizer
{
	// made as class and items for the backward channel
	public class PacketBuffer : RingoItem
	{
		public int PacketSize = 0;
		/// <summary>
		/// Shared by every instance and must be at least 1 before the first construction. Arrays
		/// already built keep their old length if it changes later.
		/// </summary>
		public static int stripesCount = 0;
		private int stripesSize = 0;
		public int stripesDone = 0;
		private int payloadDone = 0;
		private bool consumed = false;
		
		public int[] pktIndex;
		private DateTime[] pktArrivalTime;

		public byte[] stripes = null;
		
		// constructor
		public PacketBuffer()
		{
			if(stripesCount < 1)
				throw new Exception("Invalid number of stripes specified. Current value: " + stripesCount + " Must be at least 1");

			pktIndex = new int[stripesCount];
			pktArrivalTime = new DateTime[stripesCount];
			Clean();
		}

		// method for decodert
		public byte[] GetStripePacket(int stripeId)
		{
			byte[] payload = new byte[PacketSize];
			// Stripe k occupies bytes k*PacketSize onward. For example, with PacketSize 100,
			// stripe 2 is bytes 200 to 299.
			Array.Copy(stripes, stripeId * PacketSize, payload, 0, PacketSize);
			Array.Clear(pktArrivalTime, 0, stripesCount);

			return payload;
		}
		
		// reset buffer for future use
		public override void Clean()
		{
			base.Clean();
			
			tag = 0;
			stripesDone = 0;
			payloadDone = 0;
			consumed = false;

			// stripes stays null until the first AddPacket sets a size.
			if(stripes != null)
				Array.Clear(stripes, 0, stripesSize);

			Array.Clear(pktIndex, 0, stripesCount);
		}
		
		public long Timestamp
		{
			get 
			{
				return tag;
			}
			set 
			{
				tag = value;
			}
		}

		public bool Consumed
		{
			get 
			{ 
				return consumed; 
			}
			set 
			{ 
				consumed = value; 
			}
		}

		// as implies from the naming, do what its name tell and was called
		// projected tu fixed count of stripes
		// note stripes are 0-based
		public bool AddPacket(int stripeIndex, byte[] payload, int PacketSize)
		{
			if(PacketSize == 0)
				return false;

			// A new size discards every stripe collected so far and reallocates the buffer. For
			// example, 4 stripes of 188 bytes give 752 bytes.
			if(this.PacketSize != PacketSize)
			{
				Console.WriteLine("Packet size changed reallocating buffer. ts: " + tag + " Current: " + this.PacketSize + " new: " + PacketSize);
				this.PacketSize = PacketSize;
				stripesSize = stripesCount * PacketSize;
				stripes = new byte[stripesSize];
				
				stripesDone = 0;
				payloadDone = 0;
				Array.Clear(pktIndex, 0, stripesCount);
				Array.Clear(pktArrivalTime, 0, stripesCount);
			}

			// Any nonzero state, whether arrived or marked dropped, rejects the packet. This keeps
			// stripesDone counting each stripe at most once.
			if(pktIndex[stripeIndex] != 0)
			{
				return false;
			}

			pktArrivalTime[stripeIndex] = DateTime.Now;

			Array.Copy(payload, 0, stripes, stripeIndex * PacketSize, PacketSize);
			pktIndex[stripeIndex] = 2;
			stripesDone++;
			payloadDone++;

			return true;
		}

		public void GetMissingStripesAsByteArray(int[] missingStripes)
		{
			// create a copy since client could call once more any time
			pktIndex.CopyTo(missingStripes, 0);
		}

		// mark dropped packet
		public void MarkDroppedPacket(int stripeIndex)
		{
			// stripe arrived already
			if(pktIndex[stripeIndex] == 2)
				return;

			pktArrivalTime[stripeIndex] = DateTime.Now;
			// Each call adds 3, so repeated marks give 3, 6, and so on. Only an arrived stripe (2)
			// is left untouched.
			pktIndex[stripeIndex] += 3;
		}

		public DateTime GetStripeArrivalTime(int stripeIndex)
		{
			return pktArrivalTime[stripeIndex];
		}

		public TimeSpan InterStripesDelay
		{
			get
			{
				DateTime defaultTime = new DateTime(0);
				DateTime t1 = DateTime.MaxValue;
				DateTime t2 = DateTime.MinValue;

				for(int i=0; i<stripesCount; i++)
				{
					// A zero DateTime means the slot was never stamped. If no slot is stamped, the
					// result is MinValue minus MaxValue, a large negative span.
					if(t1 > pktArrivalTime[i] &&  ! pktArrivalTime[i].Equals(defaultTime))
						t1 = pktArrivalTime[i];

					if(t2 < pktArrivalTime[i] && ! pktArrivalTime[i].Equals(defaultTime))
						t2 = pktArrivalTime[i];
				}

				return t2 - t1;
			}
		}									 

		public DateTime GetFirstStripeArrivalTime()
		{
			DateTime defaultTime = new DateTime(0);
			DateTime t1 = DateTime.MaxValue;
			
			for(int i=0; i<stripesCount; i++)
			{
				// Returns MaxValue when no stripe has a stamp.
				if(t1 > pktArrivalTime[i] &&  ! pktArrivalTime[i].Equals(defaultTime))
					t1 = pktArrivalTime[i];
			}

			return t1;
		}

		// debug stats
		public int[] GetStripeLatencies()
		{
			int[] ret = new int[16];
			DateTime FirstStripeArrivalTime = GetFirstStripeArrivalTime();

			for(int i=0; i<stripesCount; i++)
			{
				TimeSpan latency = GetStripeArrivalTime(i) - FirstStripeArrivalTime;
				int ms = (int) latency.TotalMilliseconds;
				// An unstamped stripe, or no stamps at all, yields a negative span and is reported
				// as -1. For example, a first stripe at t and another at t+15ms give 0 and 15.
				if(ms >=0)
					ret[i] = ms;
				else
				{
					ret[i] = -1;
				}
			}

			return ret;
		}
	}
}
