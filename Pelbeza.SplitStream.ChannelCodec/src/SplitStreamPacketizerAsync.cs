/*
 * Moves packetizing onto a background thread. WriteNewSample queues each sample under a lock and
 * signals an event, and the thread created by Start waits on it, dequeues samples one at a time
 * and passes their bytes to the inherited Write. Stop clears the running flag, wakes the thread
 * and joins it, so Start must run first.
 */
using System;
using System.Threading;
using System.Collections;

namespace Pelbeza.SplitStream.ChannelCodec
{
	public class SplitStreamPacketizerAsync : SplitStreamPacketizer
	{
		#region Internal state
		private System.Threading.Thread packetizerThread;
		private bool packetizerRunning = false;

		private Queue asfPacketQueue = new Queue();
		private ManualResetEvent asfPacketsNotify = new ManualResetEvent(false);
		#endregion


		#region Constructors

		public SplitStreamPacketizerAsync (int stripesCount, int packetSize) : base(stripesCount, packetSize)
		{
			
		}

		#endregion

		#region Packetizer functions
		public void Start()
		{
			packetizerRunning = true;
			packetizerThread = new Thread(new ThreadStart(Packetize));
			packetizerThread.Start();
		}

		public void Stop() 
		{
			packetizerRunning = false;
			//Wake up the packetizer thread so it can see the stop request
			asfPacketsNotify.Set();
			packetizerThread.Join();
		}
		
		public void WriteNewSample(ByteBuffer buffer)
		{
		    lock(asfPacketQueue)
		    {
				// The added reference keeps the buffer alive while it is queued; the worker drops
				// it with Release after Write.
				buffer.AddReference();
		    	asfPacketQueue.Enqueue(buffer);
		    }
		    
		    //Signal queue not empty
	    	asfPacketsNotify.Set();
		}
		
		public void Packetize()
		{
			ByteBuffer sample;
			while(packetizerRunning)
			{
				//Await for a new sample if the queue is empty
				asfPacketsNotify.WaitOne();
				lock (asfPacketQueue)
				{
					if (asfPacketQueue.Count < 1)
					{
						// The event is reset while the lock is held, so any sample enqueued
						// afterwards sets it again and its wakeup is not lost.
						asfPacketsNotify.Reset();
						continue;
					}
		            sample = (ByteBuffer)asfPacketQueue.Dequeue();
				}

				//Process ASF packet
			    Write(sample.Buffer, (int)sample.Length);
				sample.Release();
			}
		}
		#endregion
	}
}
