/*
 * Holds static application settings: the configuration file name, the tray and loading icon file
 * names, the messages folder name and a default connection limit per server.
 */
using System.Reflection;

namespace Cyvidex
{
	internal class Parameters
	{
        /// <summary>
        /// Built from the entry assembly's name; an assembly named Cyvidex gives "Cyvidex.xml".
        /// </summary>
        public static string ApplicatinConfigFile = System.Reflection.Assembly.GetEntryAssembly().GetName().Name + ".xml";

        public static string DefaultTrayIconText = "Livestation";

        /// <summary>
        /// Names the same file as DisabledTrayIcon.
        /// </summary>
        public static string DefaultTrayIcon = "disabled.ico";
        public static string EnabledTrayIcon = "enabled.ico";
        public static string DisabledTrayIcon = "disabled.ico";


        public static string LoadingIcon1 = "loading1.ico";
        public static string LoadingIcon2 = "loading2.ico";
        public static string LoadingIcon3 = "loading3.ico";

        public static string MessagesDir = "Messages";

        public const int defaultMaxNumberConnectionsPerServer = 20;

        public Parameters()
        {
        }
	}
}
