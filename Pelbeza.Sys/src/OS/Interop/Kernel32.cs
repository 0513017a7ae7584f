// Stand-in for the Windows kernel32 calls that the program makes: Mono on Linux has no kernel32,
// so each method does the same work with managed code.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Pelbeza.Sys.OS.Interop
{
	public class Kernel32
	{
		public const int WAIT_OBJECT_0 = 0;
		public const int WAIT_TIMEOUT = 0x102;

		public struct SYSTEM_INFO
		{
			public uint dwNumberOfProcessors;
		}

		public struct SYSTEM_POWER_STATUS
		{
			/// <summary>
			/// 128: no system battery.
			/// </summary>
			public byte BatteryFlag;
		}

		/// <summary>
		/// Stand-in for the Windows call: the processor count from the runtime.
		/// </summary>
		public static void GetSystemInfo(ref SYSTEM_INFO lpSystemInfo)
		{
			lpSystemInfo.dwNumberOfProcessors = (uint)Environment.ProcessorCount;
		}

		/// <summary>
		/// Stand-in for the Windows call: a battery is one listed under /sys/class/power_supply.
		/// </summary>
		public static bool GetSystemPowerStatus(ref SYSTEM_POWER_STATUS lpSystemPowerStatus)
		{
			string supplies = "/sys/class/power_supply";
			bool battery = Directory.Exists(supplies) && Directory.GetFileSystemEntries(supplies, "BAT*").Length > 0;
			lpSystemPowerStatus.BatteryFlag = (byte)(battery ? 0 : 128);
			return true;
		}

		/// <summary>
		/// Stand-in for the Windows call: the handle names a managed semaphore.
		/// </summary>
		public static IntPtr CreateSemaphoreA(IntPtr lpSemaphoreAttributes, int lInitialCount, int lMaximumCount, string lpName)
		{
			return GCHandle.ToIntPtr(GCHandle.Alloc(new System.Threading.Semaphore(lInitialCount, lMaximumCount)));
		}

		/// <summary>
		/// Stand-in for the Windows call, for handles from CreateSemaphoreA.
		/// </summary>
		public static int WaitForSingleObject(IntPtr hHandle, int dwMilliseconds)
		{
			return ((WaitHandle)GCHandle.FromIntPtr(hHandle).Target).WaitOne(dwMilliseconds) ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
		}

		/// <summary>
		/// Stand-in for the Windows call, for handles from CreateSemaphoreA.
		/// </summary>
		public static bool ReleaseSemaphore(IntPtr hSemaphore, int lReleaseCount, out int lpPreviousCount)
		{
			lpPreviousCount = ((System.Threading.Semaphore)GCHandle.FromIntPtr(hSemaphore).Target).Release(lReleaseCount);
			return true;
		}

		/// <summary>
		/// Stand-in for the Windows call, for handles from CreateSemaphoreA.
		/// </summary>
		public static bool CloseHandle(IntPtr hObject)
		{
			GCHandle handle = GCHandle.FromIntPtr(hObject);
			((WaitHandle)handle.Target).Close();
			handle.Free();
			return true;
		}
	}
}
