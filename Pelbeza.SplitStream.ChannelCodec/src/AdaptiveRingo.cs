/*
 * Defines the linked item held by the ring buffers, keyed by a long tag, and a buffer variant with
 * a second read pointer, the collector, that trails the base class's head.
 */
using System;
using log4net;

namespace Pelbeza.SplitStream.ChannelCodec
{
	public class RingoItem
	{

		public RingoItem prev;
		public RingoItem next;
		public bool isClean;
		public long tag;

		public RingoItem()
		{
			prev = next = null;
			tag = 0;
			isClean = true;
		}

		public virtual void Clean ()
		{
			isClean = true;
		}

		public virtual bool IsClean ()
		{
			return isClean;
		}
	}

	public class AdaptiveRingo : Ringo {
		public RingoItem collector;

		public AdaptiveRingo (int bufferSize, Type itemType) : base (bufferSize, itemType)
		{
			collector = head;
		}

		public RingoItem GetAtCollector ()
		{
			RingoItem item = collector;
			// When the collector has caught up with head there is nothing left to collect; the
			// collector is left in place, so a later call can retry.
			if (head == collector) {
				log.Debug ("Buffer collector underrun. Buffer empty");
				return null;
			}
			collector = collector.next;
			return item;
		}
	}
}
