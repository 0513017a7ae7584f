/*
 * Wraps a fixed-size byte array shared by reference count: each holder calls AddReference, and
 * each Release decrements it, returning the buffer to its parent ByteBufferPool once the count
 * reaches zero or below.
 */
using System;

namespace Pelbeza.SplitStream.ChannelCodec
{

	public class ByteBuffer : IDisposable
	{
		private byte[]  buffer;
		public int		length;
		public int		startPosition;
		private ByteBufferPool parent;
		private int reference = 0;

		public ByteBuffer (int size, ByteBufferPool parent) 
		{
			this.parent = parent;
			buffer = new byte[size];
			startPosition = 0;
			length = 0;
		}

		public void Clear () 
		{
			Array.Clear (buffer, 0, buffer.Length);
			reference = 0;
			startPosition = 0;
			length = 0;
			
		}

		public void AddReference () 
		{
			
			reference++;
		}

		public int References 
		{
			get { return reference; }
		}
		public byte[] Buffer 
		{
			get { return buffer; }
		}

		public int Length 
		{
			get {return length;}
		}
		
		

		public void Release ()
		{
			reference--;
			if (reference <= 0) 
				parent.PutBuffer (this);
	
		}

		public void Dispose ()
		{
			
		}

		/// <summary>
		/// The source must match the array size exactly, and length then covers the whole array.
		/// </summary>
		public void CopyFrom (byte[] p)
		{
			if (p.Length != buffer.Length) 
				throw new Exception ("Internal buffer size doesn't equal to the source buffer");
			Array.Copy (p, buffer, p.Length);
			length = p.Length;
		}
	}
}
