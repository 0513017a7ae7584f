/*
 * Declares the native NtQuerySystemInformation call and the structures for its process listing.
 * QuerySysInfo grows an unmanaged buffer in 64 KiB steps until the call succeeds, then hands the
 * buffer and the reported length to the caller. A buffer it returns was allocated with
 * AllocHGlobal and must be released with Marshal.FreeHGlobal.
 */
using System;
using System.Runtime.InteropServices;
using log4net;

namespace Pelbeza.Sys.OS.Interop
{
	public class NtDll
	{
		[DllImport("ntdll.dll", CharSet=CharSet.Auto, CallingConvention=CallingConvention.StdCall)]
		[return: MarshalAs(UnmanagedType.I4)]
		public extern static int NtQuerySystemInformation(
			Constants.SYSTEM_INFORMATION_CLASS systemInformationClass, 
			IntPtr systemInformation,
			[In] Int32 systemInformationLength, 
			[Out] out Int32 returnLength);
 
		/// <summary>
		/// Returns 0 only when a call succeeds and reports a non-zero length; otherwise it returns
		/// -1, and callers should use pData only after a 0 result.
		/// </summary>
		internal static Int32 QuerySysInfo(Constants.SYSTEM_INFORMATION_CLASS cls, out IntPtr pData, out Int32 dwLength)
		{
			Int32 dwRc;
			IntPtr pBuf = IntPtr.Zero;
			Int32 ulSize = 0;
			Int32 iRc;
 
			ulSize = 0;
			dwRc = 0;
			while (ulSize < 16777216)
			{
				// Each attempt allocates a fresh buffer 64 KiB larger: 65 536, 131 072 and so on,
				// ending after the 16 777 216-byte try, which is 256 attempts in all.
				ulSize += 0x10000;
				pBuf = Marshal.AllocHGlobal(ulSize);
				
				if (pBuf == IntPtr.Zero)
				{
					dwLength = 0;
					pData = IntPtr.Zero;
					return (-1);
				}
				
				// Any non-zero status counts as a failed attempt and triggers a larger buffer, and
				// the reported length is reset to 0.
				iRc = NtQuerySystemInformation(cls, pBuf, ulSize, out dwRc);
				if (iRc != 0)
					dwRc = 0;
				else
					break;
				// Reached only after a failed attempt; a successful call breaks out before this
				// line, so its buffer survives for the caller.
				Marshal.FreeHGlobal(pBuf);
			}
			
			dwLength = dwRc;
			pData = pBuf;
			
			if (dwRc == 0)
				return (-1);
			else
				return (0);
		}		
 
		[StructLayout(LayoutKind.Sequential)]
		public struct CLIENT_ID 
		{
			public IntPtr UniqueProcess;
			public IntPtr UniqueThread;
		}
 
		/// <summary>
		/// Process entries are chained inside the returned buffer: NextEntryOffset is the byte
		/// distance to the next entry and is 0 on the last.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] [CLSCompliant(false)]
		public struct SYSTEM_PROCESS_INFORMATION 
		{   // Information Class 5
			public Int32 NextEntryOffset;
			public Int32 NumberOfThreads;
			public Int64 SpareLi1;
			public Int64 SpareLi2;
			public Int64 SpareLi3;
			public Int64 CreateTime;
			public Int64 UserTime;
			public Int64 KernelTime;

			public UNICODE_STRING ImageName;
			public Int32 BasePriority;
			public IntPtr UniqueProcessId;
			public IntPtr InheritedFromUniqueProcessId;
			public Int32 HandleCount;
			public Int32 SpareUl2;
			public Int32 SpareUl3;
			public Int32 PeakVirtualSize;
			public Int32 VirtualSize;
			public Int32 PageFaultCount;
			public Int32 PeakWorkingSetSize;
			public Int32 WorkingSetSize;
			public Int32 QuotaPeakPagedPoolUsage;
			public Int32 QuotaPagedPoolUsage;
			public Int32 QuotaPeakNonPagedPoolUsage;
			public Int32 QuotaNonPagedPoolUsage;
			public Int32 PagefileUsage;
			public Int32 PeakPagefileUsage;
			public Int32 PrivatePageCount;
		}

		/// <summary>
		/// A process entry's NumberOfThreads gives how many of these thread records belong to it.
		/// </summary>
		public struct SYSTEM_THREAD_INFORMATION
		{						// Information Class 5
			public Int64 KernelTime;
			public Int64 UserTime;
			public Int64 CreateTime;
			public Int32 WaitTime;
			public IntPtr StartAddress;
			public CLIENT_ID ClientId;
			public Int32 Priority;
			public Int32 BasePriority;
			public Int32 ContextSwitches;
			public Int32 ThreadState;
			public Int32 WaitReason;
		}

		/// <summary>
		/// Length and MaximumLength count bytes, not characters; Buffer is marshaled as a string
		/// from the native pointer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)][CLSCompliant(false)]
		public struct UNICODE_STRING 
		{
			public UInt16  Length;
			public UInt16  MaximumLength;
			public String Buffer;
		}
	}
}
