using System;

namespace Pelbeza.Sys.OS
{
	/// <summary>
	/// Names the operating system the program runs on.
	/// </summary>
	public class OSInfo
	{
		public static string GetOSName()
		{
			return Environment.OSVersion.VersionString;
		}
	}

	/// <summary>
	/// Tells which .NET Framework versions the running runtime serves.
	/// </summary>
	public class DotNetInfo
	{
		/// <summary>
		/// The value is the version number times ten.
		/// </summary>
		public enum FrameworkVersion
		{
			Net_10 = 10,
			Net_11 = 11,
			Net_20 = 20,
			Net_30 = 30,
			Net_35 = 35
		}

		public static bool IsInstalled(FrameworkVersion version)
		{
			return Environment.Version >= new Version((int)version / 10, (int)version % 10);
		}
	}
}
