/*
 * Holds messages until their fire time in a list sorted by fireAt, with a FIFO queue per time so
 * equal times keep arrival order; Remove blocks until the earliest is due, waking early when Add
 * or Shutdown signals the event.
 */
using System;
using System.Collections;
using System.Threading;

using prironix.Messages;

namespace prironix {
	internal class LocalMessageQueue {
		private SortedList list=new SortedList();
		private AutoResetEvent evt=new AutoResetEvent(false);
		private bool killed=false;

		public void Add(MsgToDeliver p) {
			lock(this) {
				if(killed) { return; }				
				Queue q=(Queue)list[p.fireAt];
                if(q!=null) {
					q.Enqueue(p);
				}
                else {
					q=new Queue();
					q.Enqueue(p);
					list.Add(p.fireAt,q);
				}
				evt.Set();
			}
		}

		public MsgToDeliver Remove() {
			TimeSpan t;
			MsgToDeliver ptp;
			while(true) {
				// With nothing queued, the consumer rechecks every five minutes.
				t=new TimeSpan(0,5,0);
				ptp=null;

				lock(this) {
					if(killed) { return null; }					
					if(list.Count>0) {
						Queue q=(Queue)list.GetByIndex(0);
						ptp=(MsgToDeliver)q.Peek();
						t=ptp.fireAt.Subtract(DateTime.Now);
						if(t.Ticks<0) {
							q.Dequeue();
							if(q.Count==0) {
								list.RemoveAt(0);
							}
							return ptp;
						}
					}
				}
				// An Add during this wait ends it, so an earlier new message gets a shorter delay.
				evt.WaitOne(t,false);
				if(killed) { return null; }
			}
		}

		public void Shutdown() {
			lock(this) {
				killed=true;
				evt.Set();
			}
		}
	}
}
