/*
 * Pools buffers of one fixed size. GetBuffer reuses a queued free buffer in FIFO order, or
 * allocates and records a new one, and adds a reference either way. PutBuffer clears a buffer and
 * queues it again, and PurgeBuffers disposes every queued buffer.
 */
using System;
using System.Collections;

namespace Pelbeza.SplitStream.ChannelCodec
{
	 

	public class ByteBufferPool
	{
		private Queue freeBuffers = new Queue ();
		private ArrayList buffers = new ArrayList ();
		private int size = 0;

		public ByteBufferPool (int bufferSize)
		{
			size = bufferSize;
		}

		public void PurgeBuffers ()
		{
			// The count is taken before draining, so the loop dequeues exactly the buffers that
			// were free on entry; a free buffer that still holds a reference raises an exception.
			int f = (int)freeBuffers.Count - 1;
			while (f >= 0) {
				ByteBuffer reusable = (ByteBuffer)freeBuffers.Dequeue ();
				if (reusable.References > 0)
					throw new Exception ("A buffer in the freeBuffers has reference counter > 0");
				buffers.Remove (reusable);
				((IDisposable)reusable).Dispose ();
				f--;
			}
		}

		public ByteBuffer GetBuffer ()
		{
			ByteBuffer buf;
			if (freeBuffers.Count == 0) {
				buf = new ByteBuffer (size, this);
				buffers.Add (buf);
			} else {
				buf = (ByteBuffer)freeBuffers.Dequeue ();
			}
			buf.AddReference ();

			return buf;
		}

		public void PutBuffer (ByteBuffer buffer)
		{
			buffer.Clear ();
			freeBuffers.Enqueue (buffer);
		}
	}
}
