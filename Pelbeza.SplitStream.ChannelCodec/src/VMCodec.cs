/*
 * Declares the per-stripe state codes that the statistics code reads, and binds the native
 * vmcodec.dll entry points; vm_new returns an integer handle that the other calls take.
 */
using System.Runtime.InteropServices;

namespace Pelbeza.SplitStream.ChannelCodec
{
	public class VMCodec
	{
		
		/// <summary>
		/// Values above VM_DROPPED also occur, and the monitor treats them as a dropped state
		/// offset from another code.
		/// </summary>
		public const int VM_MISSING = 0;
		public const int VM_GENERATED = 1;
		public const int VM_NEW = 2;
		public const int VM_DROPPED = 3;
		
		[DllImport("vmcodec.dll")]
		public static extern int vm_new (int k, int n);
	
		[DllImport("vmcodec.dll")]
		public static extern void vm_free (int code);
	
		[DllImport("vmcodec.dll", EntryPoint="vm_encode_single_block")]
		public static extern void vm_encode_single_block (int code, byte[] src, int[] index, int pktSize);

		[DllImport("vmcodec.dll", EntryPoint="vm_decode_single_block")]
		public static extern int vm_decode_single_block (int code, byte[] pkt, int[] index, int sz);

	}
}
