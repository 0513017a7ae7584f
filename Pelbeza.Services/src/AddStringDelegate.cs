namespace Pelbeza.Services
{
	/// <summary>
	/// Writes a string to the console redirect..
	/// </summary>
	public delegate void AddStringDelegate(string output);

	/// <summary>
	/// Implemented by any windows interface doing console redirect..
	/// </summary>
	public interface IConsoleRedirectEnabled
	{
		/// <summary>
		/// Used by a window that shows redirected console output, with one string per call.
		/// </summary>
		void WriteToConsoleRedirect(string output);
	}
}
