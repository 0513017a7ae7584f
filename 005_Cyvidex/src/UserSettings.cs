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
        public bool ShowMenuBar { get; set; } = true;
        public bool ShowTitleBar { get; set; } = true;
        public string DefaultChannelId { get; set; } = string.Empty;
        public string TwitterUserName { get; set; } = string.Empty;
        public string TwitterPassword { get; set; } = string.Empty;
        public int WindowX { get; set; } = 100;
        public int WindowY { get; set; } = 100;
        public int WindowWidth { get; set; } = 512;
        public int WindowHeight { get; set; } = 288;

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
