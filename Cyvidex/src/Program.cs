using System;
using System.IO;
using log4net.Config;

namespace Cyvidex
{
    /// <summary>
    /// The program's start: runs from its own folder (files are opened by relative path), logs as
    /// log4net.config says and sets the modes from the command line before the application runs.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Application app = Application.GetApplication();
            SetModes(app, args);
            XmlConfigurator.Configure(new FileInfo("log4net.config"));
            app.Run();
        }

        /// <summary>
        /// /dev developer mode, /demo demo mode (no sign-in server), /startup started with the
        /// system (no window), /stream MMS streaming, /test channel change tester, /debuggui
        /// Ctrl+F2..F8 to the page, /noui no main window. Other arguments are ignored.
        /// </summary>
        public static void SetModes(Application app, string[] args)
        {
            foreach (string arg in args)
            {
                switch (arg.ToLowerInvariant())
                {
                    case "/dev":
                        app.DeveloperMode = true;
                        break;
                    case "/demo":
                        app.DemoMode = true;
                        break;
                    case "/startup":
                        app.SystemStartup = true;
                        break;
                    case "/stream":
                        app.StreamMode = true;
                        break;
                    case "/test":
                        app.TestingMode = true;
                        break;
                    case "/debuggui":
                        app.DebugGUIMode = true;
                        break;
                    case "/noui":
                        app.UIEnabled = false;
                        break;
                }
            }
        }
    }
}
