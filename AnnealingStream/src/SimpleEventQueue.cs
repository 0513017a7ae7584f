/*
 * A lock-guarded event queue in which a SortedList keyed by time maps each time to a linked chain
 * of ListElements. Inserting puts the new event at the front of that time's chain, so same-time
 * events come out newest first. GetNextEvents removes the earliest chain whole, and GetNextTime
 * reports -1 when the queue is empty.
 */
using System.Collections;
using Pelbeza.Sys;

namespace AnnealingStream {
	public class SimpleEventQueue : IEventQueue {
		private SortedList list = new SortedList();
		public ListElement InsertEvent(long point, Event obj, out bool created) {
			lock(this) {
				// created stays true only when this time had no chain yet.
				created = true;
				ListElement newEv = new ListElement(obj);
				if(list.ContainsKey(point)) {
					ListElement actual = list[point] as ListElement;
					newEv.next = actual;
					created = false;
				}
				list[point] = newEv;
				return newEv;
			}
		}
		
		public long GetNextTime(){
			lock(this){
				if(list.Count > 0)
					return (long)(list.GetKey(0));
				else
					return -1;
			}
		}

		public ListElement GetNextEvents(){
			lock(this){
				if(list.Count > 0){
					ListElement ev = list.GetByIndex(0) as ListElement;
					list.RemoveAt(0);
					return ev;
				}
			}
			return null;
		}
	}
	
	public class ListElement {
		public ListElement next;
		public Event store;
		
		public ListElement(Event obj){
			store = obj;
			next = null;
		}
	}
}
