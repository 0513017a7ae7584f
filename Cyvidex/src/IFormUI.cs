namespace Cyvidex
{
    public interface IFormUI
    {
        /// <summary>
        /// Asks browser to load URL. If sync is true, the call blocks until the page is completely loaded
        /// </summary>
        /// <param name="url">URL to load</param>
        /// <param name="sync">whether the call should block until page is loaded</param>
        void LoadPage(string url, bool sync);

        /// <summary>
        /// These are the window state properties that the player controls.
        /// </summary>
        bool KeepOnTop { get; set; }
        bool FullScreen { get; }

        int Width { get; set; }
        int Height { get; set; }

        void ShowWindow();
        void HideWindow();
        void MinimizeWindow();
        void CloseWindow();

        /// <summary>
        /// These report whether the form is ready and whether it is in compact layout.
        /// </summary>
        bool IsReady { get; }
        bool IsCompact { get; }

        bool ShowTitleBar { get; set; }

        string FormName { get; }

        /// <summary>
        /// Switches between full screen and normal display. The current state can be read from
        /// FullScreen.
        /// </summary>
        void ToggleFullScreen();

        /// <summary>
        /// Tells the UI that the PlayerController state has changed to UI/no UI.
        /// Body of this method is responsiable to do the necessary.
        /// </summary>
        /// <param name="Visible"></param>
        void UIStateChanged(bool Visible);
    }
}
