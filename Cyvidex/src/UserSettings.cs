using System;

namespace Cyvidex
{
    /// <summary>
    /// One user's settings, kept per email address in the SettingsStore folder. The window
    /// defaults give a 512x288 picture (100% zoom).
    /// </summary>
    public class UserSettings : SettingsStore
    {
        private string email = null;

        public bool AutoSignIn { get; set; }
        public bool AutoTwitter { get; set; }
        public bool FirstRunMessageShown { get; set; }
        public bool KeepOnTop { get; set; }
        public bool ShowMenuBar { get; set; }
        public bool ShowTitleBar { get; set; }
        public string DefaultChannelId { get; set; }
        public string TwitterUserName { get; set; }
        public string TwitterPassword { get; set; }
        public int WindowX { get; set; }
        public int WindowY { get; set; }
        public int WindowWidth { get; set; }
        public int WindowHeight { get; set; }

        public UserSettings()
        {
            ShowMenuBar = true;
            ShowTitleBar = true;
            DefaultChannelId = string.Empty;
            TwitterUserName = string.Empty;
            TwitterPassword = string.Empty;
            WindowX = 100;
            WindowY = 100;
            WindowWidth = 512;
            WindowHeight = 288;
        }

        public void Load(string email)
        {
            this.email = email;
            Read(email);
        }

        /// <summary>
        /// Does nothing until Load has named the user.
        /// </summary>
        public void Save()
        {
            if (IsLoaded())
            {
                Write(email);
            }
        }

        public bool IsLoaded()
        {
            return email != null;
        }
    }
}
