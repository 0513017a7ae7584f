using System;
using System.Collections;
using WindowsMediaLib;

namespace Pelbeza.SplitStream.LayeredPacketizer.Common
{
	public class SampleBufferPool
	{
		// The list of all buffers in the pool.
		ArrayList buffers = new ArrayList();
		int size = 0;

		public SampleBufferPool(){
		}

		// Adds a buffer to the queue and returns it.
		SampleBuffer AddBuffer(int bufferSize, IWMWriter asfWriter)
		{
			// Buffers are only ever added, never released, so the pool grows to the peak number in
			// use at once.
			SampleBuffer buffer = new SampleBuffer(bufferSize, asfWriter);
			buffer.status = SampleBuffer.Status.USED;
			buffers.Add(buffer);
			size++;
			return buffer;
		}

		public int FreeBuffers()
		{
			int result =0;
			foreach (SampleBuffer buffer in buffers)
			{
				if (buffer.status == SampleBuffer.Status.FREE)
					result++;
			}
			return result;
		}

		// Gets a buffer from the pool.
		public SampleBuffer GetBuffer(int WantedSize, IWMWriter asfWriter)
		{
			// We trzymy w bloku buffery, które maj¹ status FREE.
			// Musimy znaleŸæ taki, który ma wystarczaj¹cy rozmiar.
			foreach (SampleBuffer buffer in buffers)
			{
				// First fit: a free buffer larger than asked for is reused as is, so size can
				// exceed the request.
				if (buffer.status == SampleBuffer.Status.FREE && buffer.size >= WantedSize)
				{
					buffer.status = SampleBuffer.Status.USED;
					return buffer;
				}
			}
			// Nie znaleŸliœmy takiego bufora, wiêc tworzymy nowy.
			SampleBuffer b = AddBuffer(WantedSize, asfWriter);
			return b;
		}

		// Returns a buffer to the pool.
		public void PutBuffer(SampleBuffer buffer)
		{
			// Resetting length lets the next GetBuffer caller start writing from zero.
			buffer.status = SampleBuffer.Status.FREE;
			buffer.length = 0;
		}

		public void PutBuffer(INSSBuffer pSample)
		{
			foreach (SampleBuffer buffer in buffers)
			{
				// Marks every entry holding this sample, not just the first; an unknown sample
				// changes nothing.
				if (buffer.pSample.Equals(pSample))
				{
					buffer.status = SampleBuffer.Status.FREE;
					buffer.length = 0;
				}
			}
		}
	} // class SampleBufferPool
} // Pelbeza.SplitStream.LayeredPacketizer.Common
