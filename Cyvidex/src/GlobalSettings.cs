using System;

namespace Cyvidex
{
    /// <summary>
    /// The settings shared by every user who signs in on this account, in SettingsStore/global.xml.
    /// </summary>
    public class GlobalSettings : SettingsStore
    {
        public bool RunAtStartup { get; set; }

        public void Load()
        {
            Read("global");
        }

        public void Save()
        {
            Write("global");
        }
    }
}
