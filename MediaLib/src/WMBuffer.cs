/*
 * Provides an INSSBuffer backed by a block of unmanaged memory from Marshal.AllocHGlobal. The
 * capacity is fixed at construction, the used length is whatever SetLength last stored, and
 * Dispose frees the block.
 */
using System;
using System.Runtime.InteropServices;
using WindowsMediaLib;

namespace MediaLib
{
	/// <summary>
	/// WMBuffer implements the WindowsMediaLib.INSSBuffer.
	/// </summary>
	public class WMBuffer : INSSBuffer, IDisposable
	{		
		private IntPtr buffer = IntPtr.Zero;
		private int maxLength = 0;
		private int length = 0;

		public WMBuffer(int length)
		{
			buffer = Marshal.AllocHGlobal(length);
			maxLength = length;
		}

		public int GetLength(out int pdwLength)
		{
			pdwLength = length;
			return 0;
		}
				
		public int SetLength(int dwLength)
		{
			length = dwLength;
			return 0;
		}
				
		public int GetMaxLength(out int pdwLength)
		{
			pdwLength = maxLength;
			return 0;
		}
				
		public int GetBuffer( out IntPtr ppdwBuffer)
		{
			ppdwBuffer = buffer;

			// After Dispose the pointer is zero, and 1 is returned instead of 0.
			if(buffer == IntPtr.Zero)
				return 1;

			return 0;
		}
				
		public int GetBufferAndLength(out IntPtr ppdwBuffer, out int pdwLength)
		{
			ppdwBuffer = buffer;
			pdwLength = length;

			if(buffer == IntPtr.Zero)
				return 1;

			return 0;
		}

		public void Dispose()
		{
			if(buffer != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(buffer);
				// Zeroing the pointer makes a second Dispose do nothing.
				buffer = IntPtr.Zero;
			}
		}
	}
}
