/*
 * Watches the current process's memory and forces a full garbage collection when usage crosses
 * fixed or percentage limits. The constructor clamps the allowed percentage and records total
 * physical memory once. Each Inspect call reads the working set and paged memory size, checks them
 * against the limits and against the previous call's paged reading, then stores the new readings.
 * Decisions depend on the previous call, and the first call measures against a previous reading of
 * zero.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Diagnostics;
using log4net;

namespace Pelbeza.Sys.OS
{
	[System.CLSCompliant(false)]
	public sealed class MemoryInspector
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
		
		/// <summary>
		/// Limits are in bytes; 100 MB is also the minimum change in paged memory between calls
		/// that the first trigger in Inspect needs.
		/// </summary>
		private const int MAX_VIRTUALMEMORY_USAGE = 200 * 1024 * 1024; // 200 MB 
		private const int MAX_PHYSICALMEMORY_USAGE = 100 * 1024 * 1024; // 100 MB
				
		/// <summary>
		/// Sequential field order mirrors the native structure filled by GlobalMemoryStatus; all
		/// sizes are bytes.
		/// </summary>
		public struct MEMORYSTATUS 
		{
			public uint dwLength;
			public uint dwMemoryLoad;
			public uint dwTotalPhys;
			public uint dwAvailPhys;
			public uint dwTotalPageFile;
			public uint dwAvailPageFile;
			public uint dwTotalVirtual;
			public uint dwAvailVirtual;
		}

		[DllImport("kernel32.dll", EntryPoint="GlobalMemoryStatus")]
		private static extern void GlobalMemoryStatus(ref MEMORYSTATUS pMemStatus);
			
		private int pid;
		private string processName;
		private int lastMemoryUsage;
		/// <summary>
		/// The previous call's paged reading: after the fixed-limit trigger fires, it stays quiet
		/// until the paged size moves by more than 100 MB.
		/// </summary>
		private int lastVirtualMemoryUsage;
		private int memoryConsumptionPercentage;
		private uint totalPhysicalMemory;
				
		/// <summary>
		/// Percentages above 100 become 100 and any below 30 become 50, e.g. 120 gives 100, 20
		/// gives 50, and 75 stays 75.
		/// </summary>
		public MemoryInspector(int memoryConsumptionPercentage)
		{			
			pid = Process.GetCurrentProcess().Id;
			processName = Process.GetCurrentProcess().ProcessName;
			lastMemoryUsage = 0;
			lastVirtualMemoryUsage = 0;
			
			if (memoryConsumptionPercentage > 100)
				this.memoryConsumptionPercentage = 100;
			else if (memoryConsumptionPercentage < 30)
				this.memoryConsumptionPercentage = 50;
			else
				this.memoryConsumptionPercentage = memoryConsumptionPercentage;
		
			MEMORYSTATUS memStatus = new MEMORYSTATUS();
			GlobalMemoryStatus (ref memStatus);
			totalPhysicalMemory = memStatus.dwTotalPhys;
			
			// Writes at Info level, but only when Debug is enabled for this logger.
			if (log.IsDebugEnabled)
			{
				log.Info(string.Format(
				"Current Memory status: \n" +
				"Total Phys = {0}KB\n" +
				"Available Phys = {1}KB\n" +
				"Total Page File = {2}KB\n" +
				"Available Page File = {3}KB\n" +
				"Total Virtual = {4}KB\n" +
				"Available Virtual = {5}KB\n",
				memStatus.dwTotalPhys / 1024, 
				memStatus.dwAvailPhys / 1024,
				memStatus.dwTotalPageFile / 1024, 
				memStatus.dwAvailPageFile / 1024,
				memStatus.dwTotalVirtual / 1024, 
				memStatus.dwAvailVirtual / 1024));
			}
		}
		
		public int CurrentMemoryUsage
		{
			get
			{
				Process.GetCurrentProcess().Refresh();
				return Process.GetCurrentProcess().WorkingSet;
			}
		}
		
		/// <summary>
		/// Reports the paged memory size, not total virtual size.
		/// </summary>
		public int CurrentVirtualMemoryUsage
		{
			get
			{
				Process.GetCurrentProcess().Refresh();
				return Process.GetCurrentProcess().PagedMemorySize;
			}
		}
				
		/// <summary>
		/// For example, with vm at 250 MB and the last reading at 120 MB, usage is over 200 MB and
		/// has changed by 130 MB, so a collection runs; with 2048 MB physical and 50 percent, the
		/// fallback test fires once either reading exceeds 1024 MB.
		/// </summary>
		public void Inspect()
		{
			bool collectGarbage = false;
			int memoryUsage = CurrentMemoryUsage;
			int vmUsage = CurrentVirtualMemoryUsage;
			
			// Dynamic Range collection based on current virtual memory usage
			if ((vmUsage > MAX_VIRTUALMEMORY_USAGE || memoryUsage > MAX_PHYSICALMEMORY_USAGE) &&
				Math.Abs(vmUsage - lastVirtualMemoryUsage) > MAX_PHYSICALMEMORY_USAGE)
			{
				// to avoid calling GC again and again, perform the introspection for collection
				// when the difference amtounts to considerable average virtual memory usage.
				collectGarbage = true;
			}
			else if ((((long)memoryUsage * 100) > (totalPhysicalMemory * memoryConsumptionPercentage)) ||
					(((long)vmUsage * 100) > (totalPhysicalMemory * memoryConsumptionPercentage)))
			{
				// arbitrary collection to return memory to OS and not use till totalphysical memory
				collectGarbage = true;
			}
				
			// Readings are stored whether or not a collection runs, so the next change is measured
			// from this call's reading taken before any collection.
			lastMemoryUsage = memoryUsage;
			lastVirtualMemoryUsage = vmUsage;
			
			if (collectGarbage)
			{
				if(log.IsDebugEnabled)
				log.Info(string.Format("Memory Usage before GC.Collect(): vm {0}KB, mem {1}KB", vmUsage / 1024, memoryUsage / 1024));
				
				GC.Collect();
				// Lets finalizers queued by the collection run before the after-collection reading
				// is logged.
				GC.WaitForPendingFinalizers();
				
				if(log.IsDebugEnabled)
				log.Info(string.Format("Memory Usage after GC.Collect(): vm {0}KB, mem {1}KB", CurrentVirtualMemoryUsage / 1024, CurrentMemoryUsage / 1024));
			}
			else
			{
				// Debug.WriteLine produces output only in builds with DEBUG defined.
				Debug.WriteLine(string.Format("Current Memory Usage : vm {0}KB, mem {1}KB", vmUsage / 1024, memoryUsage / 1024));
				if(log.IsDebugEnabled)
				log.Info(string.Format("Current Memory Usage : vm {0}KB, mem {1}KB", vmUsage / 1024, memoryUsage / 1024));
			}
		}
	}
}
