using System;
using System.Collections;
using Pelbeza.SplitStream.LayeredPacketizer;


namespace Pelbeza.SplitStream.LayeredPacketizer
{
	public class RingoItem
	{
		// tag-based collection methods
		public RingoItem prev;
		public RingoItem next;
		public bool isClean; 
		public long tag; // timestamp

		// mapping of queued buffer to the depackestizer output window
		public int BufPos;

		// class constructor
		public RingoItem()
		{
			prev = next = null;
			tag = 0; // 0 untagged
			isClean = true;
		}

		// clean iten
		public virtual void Clean()
		{
			isClean = true;
		}

		// return object state
		public virtual bool IsClean()
		{
			return isClean;
		}
	}

	public class Ringo
	{
		public RingoItem head;
		public RingoItem tail;
		protected int bufferSize;
		protected Type itemType;
		public RingoItem collector;
		protected ArrayList observers = new ArrayList();
		protected int collectorOffset = 0;

		public Ringo(int bufferSize, Type itemType)
		{
			this.itemType = itemType;
			this.bufferSize = bufferSize;

			if(bufferSize <= 0)
				return;

			RingoItem prev;
			RingoItem ri;
			int i;

			// The ring gets bufferSize + 1 nodes, with BufPos 0..bufferSize; one slot stays empty
			// so head == tail can mean empty and head.next == tail full.
			head = tail = collector = Insert(null);
			prev = head;
			for (i=0; i<bufferSize; i++)
			{
				ri = Insert(prev);
				prev = ri;
				prev.BufPos = i+1;
			}

			// close the loop
			head.prev = prev;
			prev.next = head;
		}

		public int CollectorOffset
		{
			get
			{
				return collectorOffset;
			}
			set
			{
				// The offset only takes effect, and the collector only jumps back to tail, when
				// the current offset is below bufferSize.
				if(collectorOffset != value)
					if(collectorOffset < bufferSize)
					{
						collector =  tail;
						collectorOffset = value;
					}
			}
		}

		// produce new data for this buffer
		public RingoItem Insert(RingoItem afterThis)
		{
			RingoItem newItem = (RingoItem) Activator.CreateInstance(itemType);
			
			// With no predecessor the item is returned unlinked; the constructor uses this for the
			// first node.
			if(afterThis  == null)
				return newItem;

			newItem.prev = afterThis;
			newItem.next = afterThis.next;
			afterThis.next = newItem;

			if( newItem.next != null)
				newItem.next.prev = newItem;

			return newItem;
		}

		/// <summary>
		/// Unlinks item and splices it in after afterThis; both must belong to a closed ring.
		/// </summary>
		public RingoItem Relocate(RingoItem item, RingoItem afterThis)
		{
			RingoItem ret = item;
			item.next.prev = item.prev;
			item.prev.next = item.next;

			item.prev = afterThis;
			item.next = afterThis.next;
			afterThis.next = item;
			item.next.prev = item;

			return item;
		}

		public RingoItem Insert(long atIndex)
		{
			return null;
		}

		// returns the item for the given tag, or null if the buffer is full
		public RingoItem InsertAt(long tag)
		{
			// A tag newer than head just extends the ring; otherwise the walk goes from head back
			// toward tail looking for the tag's place.
			if(head.tag < tag)
				return Add(tag);

			for(RingoItem i = head; i!=tail; i=i.prev)
			{
				if(i.tag == tag)
					return i;

				// An older tag lands between two existing items in the free slot after head
				// (tail.prev), cleaned before reuse; a full ring is drained first, as in Add.
				if(i.tag < tag)
				{
					if(tail.prev == head)
					{
						FireOnBufferFull();
						if(tail.prev == head) Get();
					}

					RingoItem moved = Relocate(tail.prev, i);
					moved.Clean();
					moved.tag = tag;
					return moved;
				}
			}

			// The tag is older than everything held and the ring is full, so nothing can be given.
			if(head.next == tail)
			{
				return null;
			}

			// Otherwise the tail slot is reused and tail steps back, keeping order from tail
			// (oldest) to head (newest).
			RingoItem ret = tail;
			tail = tail.prev;
			ret.Clean();
			ret.tag = tag;
			return ret;
		}

		// prepare a new data from this buffer
		// the packty has to be released in reverse order
		public RingoItem Peek()
		{
			// Peek returns the oldest filled item, which sits just after tail.
			if(tail == head) return null;
			return tail.next;
		}

		// get a pointer to this buffer but dont move anything
		public RingoItem PeekCollector()
		{
			if(tail == collector ) return null;
			return collector;
		}

		// committed packty
		// release buffer but move pointers first
		public RingoItem Get()
		{
			if(head == tail)
			{
				Console.WriteLine("Buffer underrun. Buffer empty");
				return null;	
			}

			// Keeps the collector from being left behind on a node that is about to be released.
			if(collector == tail) 
				collector = tail.next;

			tail = tail.next;

			return tail;
		}

		// add unordered by index
		public RingoItem Add(long tag)
		{
			// When full, observers get a chance to drain; if none did, the oldest item is dropped
			// by Get.
			if(head.next == tail)
			{
				FireOnBufferFull();
				if(head.next == tail) Get();
			}

			// allocate one more buffer
			head = head.next;
			head.Clean();
			head.tag = tag;

			// A collector waiting at tail restarts collectorOffset steps behind the new head, e.g.
			// offset 2 puts it two items back, stopping early at tail.
			if(collector == tail)
			{
				collector = head;
				
				for(int i=0; i<collectorOffset; i++)
				{
					if(collector == tail)
						break;
					collector = collector.prev;	
				}
			}
			else
				collector = collector.next;

			// FireOnCollect runs only when the collector points at real data.
			if(collector != tail)
				FireOnCollect();

			return head;
		}

		public RingoItem Add()
		{
			return Add(0);
		}

		public void FireOnBufferFull()
		{
			foreach (IRingoObserver observer in observers)
			{
				if(observer != null)
					observer.OnBufferFull(this);
			}
		}

		public void FireOnCollect()
		{
			foreach (IRingoObserver observer in observers)
			{
				if(observer != null)
					observer.OnCollect(this);
			}
		}

		public void AddObserver(IRingoObserver observer)
		{
			observers.Add(observer);
		}
	}

	public class AdaptiveRingo : Ringo
	{
		/// <summary>
		/// This field hides Ringo.collector, so base methods keep moving the other pointer.
		/// </summary>
		public RingoItem collector;

		public AdaptiveRingo(int bufferSize, Type itemType) : base(bufferSize, itemType)
		{
			collector = head;
		}

		public RingoItem GetAtCollector()
		{
			// committed packty
			// release buffer but move pointers first

			RingoItem ret = collector;
	
			// Reaching head means nothing has been written past the collector.
			if(head == collector)
			{
				Console.WriteLine("Buffer collector underrun. Buffer empty");
				return null;	
			}

			collector = collector.next;

			return ret;
		}
	}

	// class for packets which has been safely played
	public class PlayedRingo
	{
		private int bufferSize;
		private ArrayList observers = new ArrayList();
		private Queue queue = new Queue();

		public PlayedRingo(int bufferSize)
		{
			this.bufferSize = bufferSize;
		}

		// adds a buffer to queue in FIFO manner returns a dropped packet
		public RingoItem PushBack(RingoItem item)
		{
			RingoItem ret = null;

			// Keeps at most bufferSize items; the oldest is dropped and handed to observers and
			// back to the caller.
			if(queue.Count == bufferSize)
			{
				ret = (RingoItem) queue.Dequeue();

				// since we will never need anymore the dropped packet we can reuse it within the caller
				// however signaling is done anyway
				foreach (IPlayedRingoObserver observer in observers)
				{
					if(observer != null)
						observer.OnBufferFull(ret);
				}
			}

			queue.Enqueue(item);

			return ret;
		}

		public RingoItem FindItemByTag(long tag)
		{
			RingoItem item = null;
			IEnumerator i = queue.GetEnumerator();
			i.Reset();
			while (i.MoveNext())
			{
				item = (RingoItem) i.Current;
				if(item.tag == tag)
					return item;
			}

			return null;
		}

		public void AddObserver(IPlayedRingoObserver observer)
		{
			observers.Add(observer);
		}
	}
}
