namespace Pelbeza.Sys.OS.Interop
{
	public class Shell32
	{
		/// <summary>
		/// Icon of a tray balloon.
		/// </summary>
		public enum NotifyInfoFlags
		{
			NIIF_INFO = 1
		}
	}
}
