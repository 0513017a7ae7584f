namespace Pelbeza.Sys.OS.Interop
{
	public class Constants
	{
		/// <summary>
		/// Classes of NtQuerySystemInformation.
		/// </summary>
		public enum SYSTEM_INFORMATION_CLASS
		{
			SystemBasicInformation = 0,
			SystemPerformanceInformation = 2,
			SystemTimeOfDayInformation = 3,
			SystemProcessInformation = 5,
			SystemProcessorPerformanceInformation = 8
		}
	}
}
