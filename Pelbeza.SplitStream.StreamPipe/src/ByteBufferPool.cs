/*
 * Pool of byte arrays of equal size, each wrapped with a FREE/USED flag and position/length
 * counters. Callers take a buffer with GetBuffer and hand it back with PutBuffer. The pool grows
 * when every buffer is in use and never shrinks. For example, a pool built with count 2 that gets
 * three GetBuffer calls grows to three buffers, and FreeBuffers then returns 0.
 */
using System;
using System.Collections;

namespace Pelbeza.SplitStream.StreamPipe
{
    public class ByteBuffer
    {
        public byte[] buffer;
        public int length;
        public int position;
        public enum Status {FREE,USED}
        public Status status;
        
        /// <summary>
        /// A new buffer is FREE and has position and length 0; PutBuffer restores this same state.
        /// </summary>
        public ByteBuffer(int size)
        {
            buffer = new byte[size];
            status = Status.FREE;
            position = 0;
            length = 0;

        }

    }


    public class ByteBufferPool
    {
        private ArrayList buffers = new ArrayList();
        private int size = 0;
        
        
        public ByteBufferPool(int count, int bufferSize)
        {
            size = bufferSize;            
            for (int i = 0; i < count; i++)
            {                               
                buffers.Add(new ByteBuffer(bufferSize));              
            }
        }

        /// <summary>
        /// Walks the whole list on each call, so the cost grows with the pool size.
        /// </summary>
        public int FreeBuffers()
        {
            int count = 0;
            foreach (ByteBuffer buffer in buffers)
            {
                if (buffer.status == ByteBuffer.Status.FREE)
                    count++;
            
            }
            return count;
        }

        /// <summary>
        /// A linear scan hands out the first FREE buffer and marks it USED. If no buffer is free, a
        /// new one of the pool's size is allocated, added and returned, so this call never returns
        /// null.
        /// </summary>
        public ByteBuffer GetBuffer()
        {
            foreach (ByteBuffer buffer in buffers)
            {
                if (buffer.status == ByteBuffer.Status.FREE)
                {
                    buffer.status = ByteBuffer.Status.USED;                    
                    return buffer;
                }
            }

            ByteBuffer newOne = new ByteBuffer(size);
            newOne.status = ByteBuffer.Status.USED;
            buffers.Add(newOne);
            return newOne;
        }

        /// <summary>
        /// Zeroes the entire array and resets the counters before marking the buffer FREE, so the
        /// next GetBuffer caller starts with an empty buffer.
        /// </summary>
        public void PutBuffer(ByteBuffer buffer)
        {
            Array.Clear(buffer.buffer, 0, buffer.buffer.Length);
            buffer.status = ByteBuffer.Status.FREE;
            buffer.position = 0;
            buffer.length = 0;
        }

    }

}
