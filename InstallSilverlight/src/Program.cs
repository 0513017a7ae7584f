/*
 * Starts the installer dialog only when the registry reports no Silverlight version of at least
 * 1.0.
 */
using System;
using System.Windows.Forms;

namespace InstallSilverlight
{
  static class Program
  {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main()
    {
      Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine;
      Microsoft.Win32.RegistryKey sk1 = rk.OpenSubKey(@"SOFTWARE\Microsoft\Silverlight");
      if (sk1 != null)
      {
        String s = (String)sk1.GetValue("Version", "");
        // The first three characters are parsed with the invariant culture, so "4.0.50826" gives
        // 4.0 and the program exits; a missing value defaults to "" and opens the dialog.
        if (s != null && s.Length >= 3 && float.Parse(s.Substring(0, 3), System.Globalization.CultureInfo.InvariantCulture) >= 1.0)
          return;
      }
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new Form1());
    }
  }
}
