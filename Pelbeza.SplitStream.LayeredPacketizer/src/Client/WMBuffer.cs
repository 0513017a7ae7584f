/*
 * Implements the Windows Media INSSBuffer interface over one block of unmanaged memory taken from
 * Marshal.AllocHGlobal, so native code can read its pointer and lengths. The capacity is fixed at
 * construction, while the used length starts at 0 and changes only through SetLength. Dispose
 * frees the block and clears the pointer.
 */
using System;
using System.Runtime.InteropServices;
using log4net;
using DirectShowLib;
using WindowsMediaLib;

namespace Pelbeza.SplitStream.LayeredPacketizer.Client
{
    public class WMBuffer : INSSBuffer, IDisposable
    {
        IntPtr buffer = IntPtr.Zero;
        int maxLength = 0;
        int length = 0;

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

        /// <summary>
        /// Returns 0 while the block exists, and 1 with a zero pointer after Dispose;
        /// GetBufferAndLength follows the same rule.
        /// </summary>
        public int GetBuffer(out IntPtr ppdwBuffer)
        {
            ppdwBuffer = buffer;
            if (buffer == IntPtr.Zero)
                return 1;

            return 0;
        }
        
        public int GetBufferAndLength(out IntPtr ppdwBuffer, out int pdwLength)
        {
            ppdwBuffer = buffer;
            pdwLength = length;
            if (buffer == IntPtr.Zero)
                return 1;

            return 0;
        }

        /// <summary>
        /// Frees the block and clears the pointer, so a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
                buffer = IntPtr.Zero;
            }
        }
    }
}
