namespace Pelbeza.Sys.OS.Interop
{
	public class Constants
	{
		/// <summary>
		/// Classes of NtQuerySystemInformation.
		/// </summary>
		public enum SYSTEM_INFORMATION_CLASS
		{
		}
	}
}
