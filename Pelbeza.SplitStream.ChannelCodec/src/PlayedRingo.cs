/*
 * Keeps the most recently played items in a bounded FIFO queue. Pushing onto a full queue evicts
 * the oldest item, hands it to each non-null observer and returns it. Items still queued can be
 * looked up by tag.
 */
using log4net;
using System.Collections;

namespace Pelbeza.SplitStream.ChannelCodec
{
	public class PlayedRingo
	{
		private int bufferSize;
		private ArrayList observers = new ArrayList ();
		private Queue queue = new Queue ();

		public PlayedRingo (int bufferSize)
		{
			this.bufferSize = bufferSize;
		}

		public RingoItem PushBack (RingoItem item)
		{
			RingoItem res = null; 
			// The capacity is exactly bufferSize: with bufferSize 3, the fourth push evicts the
			// first item.
			if (queue.Count == bufferSize) {
				res = (RingoItem)queue.Dequeue ();
				foreach (IPlayedRingoObserver observer in observers){
					if (observer != null)
					  observer.OnBufferFull (res);
				}
			}
			queue.Enqueue (item);
			return res;
		}

		public RingoItem FindItemByTag(long tag){
			RingoItem item = null;
			IEnumerator e = queue.GetEnumerator();
			e.Reset();
			while(e.MoveNext()){
				item = (RingoItem)e.Current;				
				if (item.tag == tag)
					return item;				
			}
			return null;
		}

		public void AddObserver (IPlayedRingoObserver observer)
		{
			observers.Add (observer);
		}


	}

}
