namespace Pelbeza.Sys.OS.Interop
{
	public class Shell32
	{
		/// <summary>
		/// Icon of a tray balloon.
		/// </summary>
		public enum NotifyInfoFlags
		{
			NIIF_NONE = 0,
			NIIF_INFO = 1,
			NIIF_WARNING = 2,
			NIIF_ERROR = 3
		}
	}
}
