/*
 * Keeps a fixed ring of reusable items ordered by a long tag, with head on the newest item and
 * tail on the slot just before the oldest. Producers call Add or InsertAt and consumers call Get
 * or Peek. A collector pointer trails head by CollectorOffset items, and observers hear through
 * OnCollect when an item reaches it. When the ring is full, observers get OnBufferFull first, and
 * if no slot is freed the oldest item is dropped.
 */
#define LOGGING

using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using log4net;

namespace Pelbeza.SplitStream.ChannelCodec
{
	public class Ringo
	{
		public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	
 		public RingoItem	head, tail;
		protected int		bufferSize;
		protected Type		itemType;
		public RingoItem    collector;
		protected ArrayList observers = new ArrayList();
		protected int		collectorOffset = 0;
	
		public Ringo (int bufferSize, Type itemType)
		{
			this.itemType = itemType;
			this.bufferSize = bufferSize;
			

			// Builds bufferSize+1 nodes so one slot always stays empty: head == tail means empty
			// and head.next == tail means full, which leaves room for bufferSize items.
			if (bufferSize > 0) 
			{
				this.collector = this.tail= this.head = Insert (null);
				RingoItem last = this.head;
				for (int n = 0; n < bufferSize; n++) 
				{
					RingoItem ri = Insert (last);
					last = ri;
				}
				this.head.prev = last;
				last.next = this.head;
			}
		}

		public int CollectorOffset 
		{
			get {return this.collectorOffset;}
			set
			{
				if (this.collectorOffset != value) 
				{	
					if (this.collectorOffset < this.bufferSize) 
					{
						this.collector = tail;
						this.collectorOffset = value;
					}
				}
			}
		}



		public RingoItem	Insert (RingoItem afterThis)
		{
			RingoItem i = (RingoItem) Activator.CreateInstance (itemType);
			
			if (afterThis == null) 
				return i;

			i.prev = afterThis;
			i.next = afterThis.next;
			afterThis.next = i;
			if (i.next != null) 
				i.next.prev = i;
			return i;
		}

		public RingoItem Relocate (RingoItem item, RingoItem afterThis) 
		{
			item.next.prev = item.prev;
			item.prev.next = item.next;
			
			item.prev = afterThis;
			item.next = afterThis.next;
			afterThis.next = item;
			item.next.prev = item;
				
			return item;
		}
	
		public RingoItem Insert (long atIndex)
		{
			return null;
		}

		public RingoItem InsertAt (long tag)  
		{
			RingoItem  i;

			// A tag above the newest is appended. Otherwise the walk runs from newest toward
			// oldest, and the free node at tail.prev is spliced in after the first smaller tag.
			if (head.tag < tag) 
			{
				return Add (tag);
			}
			else 
			{
				for  (i = head; i != tail; i = i.prev) 
				{
					if (i.tag == tag) 
						return i;

					if (i.tag < tag) 
					{   
						if (tail.prev == head) 
						{
							FireOnBufferFull();
							if (tail.prev == head) 
								Get();
						}
						i = Relocate (tail.prev, i);
						i.Clean();
						i.tag = tag;
						return i;
					}
				}
				if (head.next == tail) 
				{
					// Buffer is full, should never happen
					return null;
				}
				// Every stored tag is larger, so the tail node itself becomes the new oldest item.
				i = tail;
				tail = tail.prev;
				i.Clean();
				i.tag = tag;
				return i;
			}
		}

		public RingoItem Peek () 
		{
			if (tail == head)
				return null;
			else 
				return tail.next;
		}
		

		public RingoItem PeekCollector () 
		{
			if (tail == collector)
				return null;
			else 
				return collector;
		}


		public RingoItem Get () 
		{
			if (head == tail) 
			{
				log.Debug ("Buffer underrun. Buffer empty");
				return null;
			}																								   
			
			// Moves the collector along with tail so it is not left on a slot that has just been
			// consumed.
			if (collector == tail)
				collector = collector.next;
			
			tail = tail.next;

			return tail;
		}

		public RingoItem Add (long tag) 
		{
			if (head.next == tail) 
			{
				FireOnBufferFull();
				if (head.next == tail) 
					Get();

			}
			
			head = head.next;
			
			head.Clean();
			head.tag = tag;
			
			// Example with CollectorOffset 2: the first two Adds leave collector on tail, and the
			// third places it on the first item and fires OnCollect.
			if (collector == tail) 
			{
				collector = head;
				for (int ofs = 0; ofs < collectorOffset; ofs++) 
				{ 
					if (collector == tail) break;
					collector = collector.prev;
				}
				
			}
			else
				collector = collector.next;

			if (collector != tail) 
				FireOnCollect();
			
			return head;
		}

		public RingoItem Add ()
		{
			return Add (0);
		}

		public void FireOnBufferFull() 
		{
			foreach (IRingoObserver o in this.observers) 
			{
				if (o != null) 
					o.OnBufferFull(this);
			}
		}
		
		public void FireOnCollect() 
		{
			foreach (IRingoObserver o in this.observers) 
			{
				if (o != null) 
					o.OnCollect(this);
			}
		}

		public void AddObserver (IRingoObserver observer)
		{
			observers.Add (observer);
		}
	}
}
