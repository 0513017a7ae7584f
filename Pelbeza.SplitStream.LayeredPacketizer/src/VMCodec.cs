/*
 * Defines the per-stripe state codes read by RingBufferMonitor and the P/Invoke entry points of
 * the native vmcodec library.
 */
using System;
using System.Runtime.InteropServices;

namespace Pelbeza.SplitStream.LayeredPacketizer
{
    public class VMCodec
    {
        /// <summary>
        /// RingBufferMonitor also treats codes above VM_DROPPED as dropped, and VM_DROPPED + 1 as
        /// both dropped and recovered.
        /// </summary>
        public const int VM_MISSING = 0;
        public const int VM_GENERATED = 1;
        public const int VM_NEW = 2;
        public const int VM_DROPPED = 3;

        [DllImport("vmcodec.dll")]
        #region codec function prototypes
        public static extern Int32 vm_new(Int32 k, Int32 n);
        [DllImport("vmcodec.dll")]
        public static extern void vm_free(Int32 code);
        [DllImport("vmcodec.dll")]
        public static extern void vm_encode_single_block(Int32 code, byte[] src, Int32[] index, Int32 pktSize);
        [DllImport("vmcodec.dll")]
        public static extern Int32 vm_decode_single_block(Int32 code, byte[] pkt, Int32[] index, Int32 sz);
        #endregion
    }
}
