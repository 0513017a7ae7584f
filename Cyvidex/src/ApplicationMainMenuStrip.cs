/*
 * Builds the player window's main menu. The constructor creates the WinForms MenuStrip and fills
 * it through BuildMenu, which runs the base build first and then adds the top-level menus in the
 * order Channels, View, Audio, Options and Help. View and Options are added only when the
 * application reports UIEnabled. Click handlers are bound to the application object while the menu
 * is built, so that object must exist before this strip is created.
 */
using System;
using System.Runtime.InteropServices;

namespace Cyvidex
{
    /// <summary>
    /// Main menu strip of the player window.
    /// </summary>
    [ComVisibleAttribute(true)]
    public class ApplicationMainMenuStrip : ApplicationMenuStrip
    {
        public ApplicationMainMenuStrip()
        {
            // m_Menu must be set before BuildMenu, because every top-level menu is added to it.
            m_Menu = new System.Windows.Forms.MenuStrip();
            BuildMenu();
        }

        public override void BuildMenu()
        {
            base.BuildMenu();


            // View is always built, with its zoom submenu and full-screen item, but it is attached
            // further down only when UIEnabled is true.
            System.Windows.Forms.ToolStripMenuItem ViewMenu = new System.Windows.Forms.ToolStripMenuItem("&View");

            ViewMenu.DropDownItems.Add(BuildZoomMenu());

            System.Windows.Forms.ToolStripMenuItem FullScreenMenu = new System.Windows.Forms.ToolStripMenuItem("Full Screen", null, new EventHandler(Cyvidex.Application.GetApplication().OnFullScreen));
            // The Name gives the item a key that can be looked up in the strip's item collections.
            FullScreenMenu.Name = m_FullScreenHandle;
            ViewMenu.DropDownItems.Add(FullScreenMenu);

            // 
            // mainMenuChannels
            // 
            System.Windows.Forms.ToolStripMenuItem ChannelsMenu = new System.Windows.Forms.ToolStripMenuItem("&Channels");
            System.Windows.Forms.ToolStripMenuItem NewsMenu = new System.Windows.Forms.ToolStripMenuItem("News");
            NewsMenu.Name = m_ChannelMenuHandle;
            ChannelsMenu.DropDownItems.Add(NewsMenu);

            ChannelsMenu.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());

            // 
            // mainMenuRecentChannels
            // 
            System.Windows.Forms.ToolStripMenuItem RecentMenu = new System.Windows.Forms.ToolStripMenuItem("Recent");
            // Recent starts with no items.
            ChannelsMenu.DropDownItems.Add(RecentMenu);
            ChannelsMenu.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());

            System.Windows.Forms.ToolStripMenuItem CloseMenu = new System.Windows.Forms.ToolStripMenuItem("Close", null, new EventHandler(Cyvidex.Application.GetApplication().WindowClose));
            ChannelsMenu.DropDownItems.Add(CloseMenu);

            m_Menu.Items.Add(ChannelsMenu);
 
            if (Cyvidex.Application.GetApplication().UIEnabled)
            {
                m_Menu.Items.Add(ViewMenu);
            }

            // 
            // mainMenuAudio
            // 
            m_Menu.Items.Add(BuildAudioMenu());
           
            // 
            // mainMenuOptions
            // 
            if (Cyvidex.Application.GetApplication().UIEnabled)
            {
                m_Menu.Items.Add(BuildOptionsMenu());
            }

            m_Menu.Items.Add(BuildHelpMenu());

        }

        /// <summary>
        /// Returns the strip built in the constructor, already populated.
        /// </summary>
        public System.Windows.Forms.MenuStrip Menu
        {
            get { return m_Menu; }
        }
    }
}
