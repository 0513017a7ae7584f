/*
 * Builds the main-window, tray and context menus of the player as WinForms MenuItem trees, and
 * keeps them in step with channel, player and form events. Each subclass constructor stores its
 * root Menu in m_Menu and then calls BuildMenu, which assembles the tree from the shared
 * Build*Menu helpers. Those helpers record, in the m_...Handle fields, the items that must be
 * found again later. The handles are ids handed out by HandleOf and turned back into items by
 * FindMenuItem, which answers only for items that currently hang under m_Menu. The observer
 * callbacks use these handles to insert and remove channel entries in sorted order, move check
 * marks, and enable or disable items as the form is shown, hidden, zoomed or muted.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Pelbeza.SplitStream.StreamPipe;

using Cyvidex;

namespace Cyvidex
{
	/*
	 * When adding a menu, you need to do the following.
	 * 
	 * 1.) Define the handle as a member variable.
	 * 2.) Add the handle to the get in this file.
	 * 3.) Build the menu items (this also initializes the handle with the menu item).
	 */

	[ComVisible(true)]

	/// <summary>
	/// BHO specific base class for defining an application menu.
	/// </summary>
	public abstract class ApplicationMenu : IProgramChannelManagerObserver, IPlayerControllerObserver, IFormUIObserver
	{
		/// <summary>
		/// These properties expose the ids recorded by the Build*Menu methods. Each one stays
		/// IntPtr.Zero until its item is built, and FindMenuItem turns IntPtr.Zero into null.
		/// </summary>
		public IntPtr AlwaysOnTopHandle
		{
			get
			{
				return m_AlwaysOnTopHandle;
			}
		}
		public IntPtr MaintainPlayerSizeHandle
		{
			get
			{
				return m_MaintainPlayerSizeHandle;
			}
		}
		public IntPtr TVMenuHandle
		{
			get
			{
				return m_TVMenuHandle;
			}
		}
		public IntPtr RadioMenuHandle
		{
			get
			{
				return m_RadioMenuHandle;
			}
		}
		public IntPtr MyFeedsMenuHandle
		{
			get
			{
				return m_MyFeedsMenuHandle;
			}
		}
        public IntPtr ZoomMenuHandle
		{
			get
			{
				return m_ZoomMenuHandle;
			}
		}
        public IntPtr AudioMenuHandle
		{
			get
			{
				return m_AudioMenuHandle;
			}
		}
		public IntPtr MuteMenuHandle
		{
			get
			{
				return m_MuteMenuHandle;
			}
		}
		public IntPtr ShowMenuBarHandle
		{
			get
			{
				return m_ShowMenuBarHandle;
			}
		}
		public IntPtr ShowClockHandle
		{
			get
			{
				return m_ShowClockHandle;
			}
		}
		public IntPtr FullScreenHandle
		{
			get
			{
				return m_FullScreenHandle;
			}
		}
		public IntPtr MinimizeHandle
		{
			get
			{
				return m_MinimizeHandle;
			}
		}
		public IntPtr ShowTitleBarHandle
		{
			get
			{
				return m_ShowTitleBarHandle;
			}
		}
		public IntPtr AutoSignInHandle
		{
			get
			{
				return m_AutoSignInHandle;
			}
		}
		public IntPtr RunAtStartupHandle
		{
			get
			{
				return m_RunAtStartupHandle;
			}
		}
		public IntPtr ChannelWebsiteHandle
		{
			get
			{
				return m_ChannelWebsiteHandle;
			}
		}
		/// <summary>
		/// Enables all the items on the top level menu, leaving the zoom, full screen and audio menus untouched.
		/// </summary>
		/// <param name="Enable">to disable or enable</param>
		public void EnableMenuItems(bool Enable)
		{
			// Walks the top-level items from the first up to, but not including, the last one.
			for ( int i = 0; i < m_Menu.MenuItems.Count - 1; i++ )
			{
				// HandleOf returns the recorded id for an item registered earlier. A top-level
				// item that was never registered, such as Channels or Help, gets a fresh id here,
				// and that id can match none of the three skipped handles.
				IntPtr Handle = HandleOf(m_Menu.MenuItems[i]);
				// In the main menu the zoom and full-screen items sit under View, so only Audio is
				// met at this level. In the tray and context menus all three are top-level when
				// UIEnabled.
				if( Handle == m_ZoomMenuHandle || Handle == m_FullScreenHandle || Handle == m_AudioMenuHandle )
				{
					continue;
				}
				m_Menu.MenuItems[i].Enabled = Enable;
			}
		}

		/// <summary>
		/// Check or uncheck the menu item.
		/// </summary>
		/// <param name="Id">The menu id</param>
		/// <param name="bCheck">true to check, false to uncheck</param>
		public void CheckMenuItem(IntPtr Id, bool bCheck)
		{
			// FindMenuItem searches the whole tree under m_Menu, so the handle may belong to a
			// nested submenu. It returns null when the item was never added, for
			// example when UIEnabled was false, and then nothing changes.
			MenuItem menuItem = FindMenuItem( Id );
			if( menuItem != null )
			{
				menuItem.Checked = bCheck;
			}
		}
		/// <summary>
		/// Enable or disable the menu item.
		/// </summary>
		/// <param name="Id">The menu id</param>
		/// <param name="bEnable">true to enable, false to disable</param>
		public void EnableMenuItem(IntPtr Id, bool bEnable)
		{
			MenuItem menuItem = FindMenuItem( Id );
			if( menuItem != null )
			{
				menuItem.Enabled = bEnable;
			}

		}
		/// <summary>
		/// Change the menu item text.
		/// </summary>
		/// <param name="Id">The menu id.</param>
		/// <param name="Text">The menu text.</param>
		public void SetMenuItemText(IntPtr Id, string Text)
		{
			MenuItem menuItem = FindMenuItem( Id );
			if( menuItem != null )
			{
				menuItem.Text = Text;
			}
		}
		/// <summary>
		/// Empty in the base. The main and tray overrides call it, and the context override does
		/// not.
		/// </summary>
		public virtual void BuildMenu()
		{
			
		}

		/// <summary>
		/// Appends the channel part to ChannelMenu, which is the Channels submenu in the main menu
		/// and the root itself in the tray and context menus. TV and Radio start with no children.
		/// OnNewChannel fills them and OnRemoveChannel empties them, and both find them through the
		/// handles set here.
		/// </summary>
		public virtual void BuildChannelsMenu(Menu ChannelMenu)
		{
			MenuItem TVMenu = new MenuItem("TV");
			m_TVMenuHandle = HandleOf(TVMenu);
			ChannelMenu.MenuItems.Add(TVMenu);

			MenuItem RadioMenu = new MenuItem("Radio");
			m_RadioMenuHandle = HandleOf(RadioMenu);
			ChannelMenu.MenuItems.Add(RadioMenu);

			MenuItem MyFeedsMenu = new MenuItem("My Channels");
			m_MyFeedsMenuHandle = HandleOf(MyFeedsMenu);
			ChannelMenu.MenuItems.Add(MyFeedsMenu);

			// These two fixed items are not ProgramChannelMenuItem. OnNewChannel's insertion loop
			// counts past them, so feeds go after them. They also keep My Channels from ever
			// having a single child, so OnRemoveChannel adds no Empty placeholder there.
			MyFeedsMenu.MenuItems.Add(new MenuItem("Add/Remove Channels...", new EventHandler(Application.GetApplication().OnAddFeed)));
			MyFeedsMenu.MenuItems.Add(new MenuItem("Refresh Channels", new EventHandler(Application.GetApplication().OnRefreshChannels)));

			// A "-" caption makes a separator.
			ChannelMenu.MenuItems.Add("-");

			MenuItem inviteFriendMenu = new MenuItem("Invite a friend", new EventHandler(Application.GetApplication().OnInviteFriend));
			inviteFriendMenu.Shortcut = Shortcut.CtrlI;
			ChannelMenu.MenuItems.Add(inviteFriendMenu);

			ChannelMenu.MenuItems.Add("-");

			MenuItem twitterMenu = new MenuItem("Twitter");
			MenuItem configureTwitterMenu = new MenuItem("Configure Twitter...", new EventHandler(Application.GetApplication().OnConfigureTwitter));
			twitterMenu.MenuItems.Add(configureTwitterMenu);
			MenuItem tweetMenu = new MenuItem("Tweet...", new EventHandler(Application.GetApplication().OnTweet));
			tweetMenu.Shortcut = Shortcut.CtrlT;
			twitterMenu.MenuItems.Add(tweetMenu);
			MenuItem twitterWebsiteMenu = new MenuItem("Twitter Website", new EventHandler(Application.GetApplication().OnTwitterWebsite));
			twitterMenu.MenuItems.Add(twitterWebsiteMenu);
			ChannelMenu.MenuItems.Add(twitterMenu);
		}
		public virtual MenuItem BuildZoomMenu()
		{
            MenuItem ZoomMenu = new MenuItem("Zoom");
            m_ZoomMenuHandle = HandleOf(ZoomMenu);
            ZoomMenu.Enabled = false;

            // There is one shortcut per zoom step, and the loop below makes eight steps (25 to 200
            // by 25). The array must grow with any added step, or ShortcutNumbers[ShortcutCounter]
            // throws IndexOutOfRangeException.
            Shortcut[] ShortcutNumbers = new Shortcut[] {
				Shortcut.Ctrl1,
				Shortcut.Ctrl2,
				Shortcut.Ctrl3,
				Shortcut.Ctrl4,
				Shortcut.Ctrl5,
				Shortcut.Ctrl6,
				Shortcut.Ctrl7,
				Shortcut.Ctrl8 };
			int ShortcutCounter = 0;
            for (double Zoom = 25; Zoom <= 200; Zoom += 25)
            {
				// The percentage becomes a factor with up to two decimals: 25 gives "0.25x", 50
				// gives "0.5x", 100 gives "1x" and 175 gives "1.75x". The decimal separator
				// follows the current culture.
				string ZoomText = String.Format("{0}x", ((double)Zoom/100).ToString("0.##"));
                // The item keeps the raw percentage, which OnFormZoomed compares with the zoom the
                // form reports. Multiples of 25 are exact as doubles, so that equality test can
                // match.
                ZoomMenuItem ZoomItem = new ZoomMenuItem(ZoomText, Zoom, new EventHandler(Application.GetApplication().OnZoom));
				ZoomItem.Shortcut = ShortcutNumbers[ShortcutCounter];
				ShortcutCounter = ShortcutCounter + 1;
                ZoomMenu.MenuItems.Add(ZoomItem);
            }

            return ZoomMenu;
		}
		/// <summary>
		/// Keeps a single child under the Channel web site item for the given channel. The first
		/// call creates a UrlMenuItem, and later calls reuse it and only swap its channel. A null
		/// channel, or a menu where the Channel web site item is not attached, leaves everything as
		/// it was.
		/// </summary>
		public void BuildChannelWebsiteMenu(ProgramChannel Channel)
		{
			MenuItem theMenuItem = FindMenuItem( m_ChannelWebsiteHandle );
			if ( theMenuItem != null )
			{
				if ( Channel != null )
				{
					UrlMenuItem menuItem = null;
					if ( theMenuItem.MenuItems.Count > 0 )
					{
						// The cast relies on the only child being the UrlMenuItem created below;
						// nothing else in this code adds children under this item.
						menuItem = (UrlMenuItem)theMenuItem.MenuItems[0];
						menuItem.programChannel = Channel;
					}
					else
					{
						menuItem = new UrlMenuItem( Channel, new EventHandler( Application.GetApplication().OnChannelWebsite ) );
						theMenuItem.MenuItems.Add( menuItem );
					}

					// Without a link the entry reads None and is disabled, so OnChannelWebsite
					// cannot be chosen for it. Otherwise it shows LinkText and is enabled again.
					if ( String.IsNullOrEmpty( Channel.Link ) )
					{
						menuItem.Text = "None";
						menuItem.Enabled = false;
					} else {
						menuItem.Text = Channel.LinkText;
						menuItem.Enabled = true;
					}
				}
			}
		}
		/// <summary>
		/// Builds Audio with Mute (Ctrl+M) first, then the two volume items (Alt+Up and Alt+Down).
		/// The submenu starts disabled and OnFormShown enables it. The mute handle lets
		/// OnFormMuteChanged set the check mark.
		/// </summary>
		public virtual MenuItem BuildAudioMenu()
		{
            MenuItem volUpMenu = new MenuItem("Increase volume", new EventHandler(Application.GetApplication().OnVolumeIncrease));
            volUpMenu.Shortcut = Shortcut.AltUpArrow;
            MenuItem volDownMenu = new MenuItem("Decrease volume", new EventHandler(Application.GetApplication().OnVolumeDecrease));
            volDownMenu.Shortcut = Shortcut.AltDownArrow;
			MenuItem muteMenu = new MenuItem("Mute", new EventHandler(Application.GetApplication().OnMute));
			m_MuteMenuHandle = HandleOf(muteMenu);
			muteMenu.Shortcut = Shortcut.CtrlM;
			MenuItem AudioMenu = new MenuItem("&Audio");
			AudioMenu.MenuItems.Add(muteMenu);
			AudioMenu.MenuItems.Add(volUpMenu);
			AudioMenu.MenuItems.Add(volDownMenu);
            m_AudioMenuHandle = HandleOf(AudioMenu);
            AudioMenu.Enabled = false;

            return AudioMenu;
		}
		/// <summary>
		/// Six fixed commands. None of them is recorded by handle, so nothing in this class changes
		/// them after they are built.
		/// </summary>
		public virtual MenuItem BuildHelpMenu()
		{
			MenuItem HelpMenu = new MenuItem("&Help");
			MenuItem HelpSubMenu = new MenuItem("Help", new EventHandler(Application.GetApplication().OnHelp));
			HelpSubMenu.Shortcut = Shortcut.F1;
			MenuItem FeedbackMenu = new MenuItem("Feedback", new EventHandler(Application.GetApplication().OnFeedback));
			MenuItem SubmitProblemMenu = new MenuItem("Submit problem", new EventHandler(Application.GetApplication().OnSupport));
			MenuItem SendLogsMenu = new MenuItem("Send logs", new EventHandler(Application.GetApplication().OnSendSupportInfo));
			MenuItem TestConnectionMenu = new MenuItem("Test connection", new EventHandler(Application.GetApplication().OnTestConnection));
			MenuItem AboutMenu = new MenuItem("About Quasazo", new EventHandler(Application.GetApplication().OnShowAbout));
			HelpMenu.MenuItems.Add(HelpSubMenu);
			HelpMenu.MenuItems.Add(FeedbackMenu);
			HelpMenu.MenuItems.Add(SubmitProblemMenu);
			HelpMenu.MenuItems.Add(SendLogsMenu);
			HelpMenu.MenuItems.Add(TestConnectionMenu);
			HelpMenu.MenuItems.Add(AboutMenu);
			return HelpMenu;
		}
		/// <summary>
		/// Registers seven items by handle but adds only Always on top, Show the menu bar, Sign me
		/// in automatically and Run at system startup to Options. A handle whose item is never
		/// added resolves to null in FindMenuItem, so the Check, Enable and SetText calls on it
		/// change nothing.
		/// </summary>
		public virtual MenuItem BuildOptionsMenu()
		{
            MenuItem AlwaysOnTopMenu = new MenuItem("Always on top", new EventHandler(Application.GetApplication().OnChangeAlwaysOnTop));
            m_AlwaysOnTopHandle = HandleOf(AlwaysOnTopMenu);
            AlwaysOnTopMenu.Shortcut = Shortcut.CtrlA;

            MenuItem MaintainPlayerSizeMenu = new MenuItem("Fit video to window", new EventHandler(Application.GetApplication().OnChangeMaintainPlayerSize));
            m_MaintainPlayerSizeHandle = HandleOf(MaintainPlayerSizeMenu);

            MenuItem ShowMenuMenu = new MenuItem("Show the menu bar", new EventHandler(Application.GetApplication().OnChangeShowMenuBar));
            m_ShowMenuBarHandle = HandleOf(ShowMenuMenu);
            // Starts disabled; OnFormShown and OnFormHidden toggle it together with the form.
            ShowMenuMenu.Enabled = false;
            ShowMenuMenu.Shortcut = Shortcut.CtrlW;

            MenuItem AutoSignInMenu = new MenuItem("Sign me in automatically", new EventHandler(Application.GetApplication().OnChangeSignInAutomatically));
            m_AutoSignInHandle = HandleOf(AutoSignInMenu);

            MenuItem AutoStartMenu = new MenuItem("Run at system startup", new EventHandler(Application.GetApplication().OnChangeRunAtStartup));
            m_RunAtStartupHandle = HandleOf(AutoStartMenu);

			MenuItem ShowTitleBarMenu = new MenuItem("Show titlebar", new EventHandler(Application.GetApplication().OnChangeShowTitleBar));
			m_ShowTitleBarHandle = HandleOf(ShowTitleBarMenu);
			
			MenuItem ShowClockMenu = new MenuItem("Show clock", new EventHandler(Application.GetApplication().OnChangeShowClock));
			m_ShowClockHandle = HandleOf(ShowClockMenu);

			MenuItem OptionsMenu = new MenuItem("&Options");
			OptionsMenu.MenuItems.Add(AlwaysOnTopMenu);
			OptionsMenu.MenuItems.Add(ShowMenuMenu);
			OptionsMenu.MenuItems.Add(AutoSignInMenu);
			OptionsMenu.MenuItems.Add(AutoStartMenu);
			return OptionsMenu;
		}

        #region IProgramChannelManagerObserver Members

        /// <summary>
        /// Puts the channel into TV, Radio or My Channels, tested in that order, so a channel
        /// flagged as several kinds lands in the first match. A channel flagged as none of them, or
        /// one whose submenu is not attached, is not added anywhere.
        /// </summary>
        public void OnNewChannel(ProgramChannel programChannel)
		{
			ProgramChannelMenuItem menuItem = new ProgramChannelMenuItem( programChannel, new EventHandler( Application.GetApplication().OnTuneChannel ) );
			MenuItem theMenu = null;
			
			if( programChannel.IsTV )
			{
				theMenu = FindMenuItem(m_TVMenuHandle );
			} 
			else if( programChannel.IsRadio ) 
			{
				theMenu = FindMenuItem(m_RadioMenuHandle );
			} 
			else if( programChannel.IsFeed )
			{
				theMenu = FindMenuItem(m_MyFeedsMenuHandle );
			}

			if ( theMenu != null)
			{
				// Finds the index of the first channel item whose text sorts at or after the new
				// text, counting past other items. Example: with children Add/Remove, Refresh,
				// Alpha, Delta and a new Beta, the loop passes indexes 0 to 2, stops at Delta and
				// inserts at 3. An equal name goes before the existing one. If no name sorts
				// later, the index reaches Count and the item is appended.
				int index = 0;
				foreach( MenuItem channelItem in theMenu.MenuItems )
				{
					if ( channelItem is ProgramChannelMenuItem &&
						channelItem.Text.CompareTo( menuItem.Text ) >= 0)
					{
						break;
					}
					
					index++;
				}

				theMenu.MenuItems.Add( index, menuItem);

				// The placeholder is found by its Name, which OnRemoveChannel sets to Empty. It is
				// removed only after the real item is in place; the string indexer gives null when
				// no item has that name.
				MenuItem emptyMenuItem = theMenu.MenuItems[ "Empty" ];
				if( emptyMenuItem != null)
				{
					theMenu.MenuItems.Remove( emptyMenuItem );
				}
			}
		}
		/// <summary>
		/// Searches TV, then Radio, then My Channels for the first channel item whose
		/// GetChannelName equals channelName, and removes only that item. theMenu is left pointing
		/// at the submenu where the search stopped, and the removal below depends on that.
		/// </summary>
		public void OnRemoveChannel(string channelName)
		{
			ProgramChannelMenuItem FoundItem = null;
			MenuItem theMenu = FindMenuItem(m_TVMenuHandle );
			if ( theMenu != null)
			{
				foreach( object item in theMenu.MenuItems )
				{
					ProgramChannelMenuItem menuItem = item as ProgramChannelMenuItem;
					if ( menuItem == null )
					{
						continue;
					}
					
					if ( menuItem.programChannel.GetChannelName.Equals( channelName ))
					{
						FoundItem = menuItem;
						break;
					}
				}
			}
			
			if ( FoundItem == null )
			{
				theMenu = FindMenuItem(m_RadioMenuHandle );
				if ( theMenu != null)
				{
					foreach( object item in theMenu.MenuItems )
					{
						ProgramChannelMenuItem menuItem = item as ProgramChannelMenuItem;
						if ( menuItem == null )
						{
							continue;
						}
						if ( menuItem.programChannel.GetChannelName.Equals( channelName ))
						{
							FoundItem = menuItem;
							break;
						}
					}
				}
			}
			
			if( FoundItem == null )
			{
				theMenu = FindMenuItem(m_MyFeedsMenuHandle );
				if ( theMenu != null )
				{
					for ( int i = 0; i < theMenu.MenuItems.Count; i++ )
					{
						if( theMenu.MenuItems[ i ] is ProgramChannelMenuItem )
						{
							ProgramChannelMenuItem menuItem = (ProgramChannelMenuItem)theMenu.MenuItems[ i ];
							if ( menuItem.programChannel.GetChannelName.Equals( channelName ))
							{
								FoundItem = menuItem;
								break;
							}
						}
					}
				}
			}

			if( FoundItem != null )
			{
				// If the found item is the submenu's only child, an item named Empty is added
				// first so the submenu keeps a child, and OnNewChannel later removes it by that
				// name. Example: a TV submenu holding only News gets Empty and then loses News.
				if ( theMenu.MenuItems.Count == 1 )
				{
					MenuItem emptyMenuItem = new MenuItem("Empty");
					emptyMenuItem.Name = "Empty";
					theMenu.MenuItems.Add(emptyMenuItem);
				}

				theMenu.MenuItems.Remove(FoundItem);
			}
		}
		public void OnChannelCurrentProgramChanged(string channelName)
		{
		}

		#endregion


		#region IProgramChannelObserver Members

		/// <summary>
		/// Moves the check mark across all three channel submenus. The item whose GetChannelName
		/// equals the channel's ChannelId is checked and every other channel item is unchecked; a
		/// null channel unchecks them all. Non-channel items, such as the My Channels commands and
		/// the Empty placeholder, are left alone. The Channel web site entry is then refreshed for
		/// the same channel.
		/// </summary>
		public void OnChannelChanged(ProgramChannel programChannel)
		{
			MenuItem theMenu = FindMenuItem(m_TVMenuHandle );
			if ( theMenu != null)
			{
				foreach( object item in theMenu.MenuItems )
				{
					ProgramChannelMenuItem menuItem = item as ProgramChannelMenuItem;
					if ( menuItem == null )
					{
						continue;
					}
					if( programChannel != null && menuItem.programChannel.GetChannelName.Equals( programChannel.ChannelId ) )
					{
						menuItem.Checked = true;
					} 
					else
					{
						menuItem.Checked = false;
					}
				}
			}
			
			theMenu = FindMenuItem(m_RadioMenuHandle );
			if ( theMenu != null)
			{
				foreach( object item in theMenu.MenuItems )
				{
					ProgramChannelMenuItem menuItem = item as ProgramChannelMenuItem;
					if ( menuItem == null )
					{
						continue;
					}
					if( programChannel != null && menuItem.programChannel.GetChannelName.Equals( programChannel.ChannelId ) )
					{
						menuItem.Checked = true;
					} 
					else
					{
						menuItem.Checked = false;
					}
				}
			}
			
			theMenu = FindMenuItem(m_MyFeedsMenuHandle );
			if ( theMenu != null)
			{
				foreach( MenuItem item in theMenu.MenuItems )
				{
					if( item is ProgramChannelMenuItem )
					{
						ProgramChannelMenuItem menuItem = (item as ProgramChannelMenuItem);
						if( programChannel != null && menuItem.programChannel.GetChannelName.Equals( programChannel.ChannelId ) )
						{
							menuItem.Checked = true;
						} 
						else
						{
							menuItem.Checked = false;
						}
					}
				}
			}
			BuildChannelWebsiteMenu(programChannel);
		}

		#endregion

		#region IFormUIObserver Members
		public void OnFormReady(object sender, object state)
		{
			
		}
		public void OnFormClosed(object sender, object state)
		{
			
		}
		/// <summary>
		/// Enables the items that follow the form's visibility; OnFormHidden disables the same set.
		/// Minimize is checked for null because the main menu never sets m_MinimizeHandle, so
		/// FindMenuItem returns null for it.
		/// </summary>
		public void OnFormShown(object sender, object state)
		{
			MenuItem ZoomMenu = FindMenuItem(ZoomMenuHandle );
            ZoomMenu.Enabled = true;
            MenuItem ShowMenu = FindMenuItem(ShowMenuBarHandle );
            ShowMenu.Enabled = true;
			MenuItem FullScreenMenu = FindMenuItem(FullScreenHandle );
            FullScreenMenu.Enabled = true;
			MenuItem Minimize = FindMenuItem(MinimizeHandle );
			if ( Minimize != null )
			{
				Minimize.Enabled = true;
			}

            MenuItem AudioMenu = FindMenuItem(AudioMenuHandle );
            AudioMenu.Enabled = true;

			MenuItem ChannelWebsiteMenu = FindMenuItem( ChannelWebsiteHandle );
			ChannelWebsiteMenu.Enabled = true;
		}
		public void OnFormHidden(object sender, object state)
		{
			MenuItem ZoomMenu = FindMenuItem(ZoomMenuHandle );
            ZoomMenu.Enabled = false;
            MenuItem ShowMenu = FindMenuItem(ShowMenuBarHandle );
            ShowMenu.Enabled = false;
			MenuItem FullScreenMenu = FindMenuItem(FullScreenHandle );
            FullScreenMenu.Enabled = false;
			MenuItem Minimize = FindMenuItem(MinimizeHandle );
			if ( Minimize != null )
			{
				Minimize.Enabled = false;
			}

            MenuItem AudioMenu = FindMenuItem(AudioMenuHandle );
            AudioMenu.Enabled = false;

			MenuItem ChannelWebsiteMenu = FindMenuItem( ChannelWebsiteHandle );
			ChannelWebsiteMenu.Enabled = false;
		}
		/// <summary>
		/// state carries the zoom as a boxed double percentage such as 100.0, and unboxing throws
		/// for any other type. Every child of Zoom comes from BuildZoomMenu, so the cast holds.
		/// Only the item with an equal percentage is checked, and a value off the 25-step grid,
		/// such as 110, unchecks all of them.
		/// </summary>
		public void OnFormZoomed(object sender, object state)
		{
			double zoom = (double)state;
            MenuItem ZoomMenu = FindMenuItem(m_ZoomMenuHandle );
            for (int i = 0; i < ZoomMenu.MenuItems.Count; i++)
            {
                ZoomMenuItem ZoomMenuItem = (ZoomMenuItem)ZoomMenu.MenuItems[i];
                if (ZoomMenuItem.zoomPercentage == zoom)
                {
                    ZoomMenuItem.Checked = true;
                }
                else
                {
                    ZoomMenuItem.Checked = false;
                }
            }
			
		}
		/// <summary>
		/// state is the boxed bool mute flag, and the Mute item's check mark mirrors it.
		/// </summary>
		public void OnFormMuteChanged(object sender, object state)
		{
			bool mute = (bool)state;
			MenuItem Item = FindMenuItem(m_MuteMenuHandle );
			if ( Item != null )
			{
				Item.Checked = mute;
			}
		}
		/// <summary>
		/// Minimize is disabled while the window is minimized and enabled when it is normal or
		/// maximized. The null check covers the main menu, which has no Minimize item.
		/// </summary>
		public void OnFormWindowStateChanged(object sender, object state)
		{
			FormWindowState windowState = (FormWindowState)state;
			MenuItem Item = FindMenuItem(m_MinimizeHandle );
			if ( Item != null )
			{
				if( windowState == FormWindowState.Minimized )
				{
					Item.Enabled = false;
				}
				else
				{
					Item.Enabled = true;
				}
			}
		}
		public void OnFormSilverlightReady(object sender, object state)
		{
		}
		#endregion

		/// <summary>
		/// The handle of an item: an id of this menu's own, given at the first call. It stands in
		/// for MenuItem.Handle, which Mono leaves at IntPtr.Zero for every item.
		/// </summary>
		protected IntPtr HandleOf(MenuItem item)
		{
			// Searches by reference, so asking again for an item already registered returns its
			// first id instead of a new one.
			foreach (DictionaryEntry entry in m_Items)
			{
				if (entry.Value == item)
				{
					return (IntPtr)entry.Key;
				}
			}
			// Entries are never removed, so no earlier item holds Count + 1. Ids start at 1 and
			// therefore never equal IntPtr.Zero, the value of each handle field before its item is
			// built. Example: the first item gets 1 and the second gets 2.
			IntPtr handle = new IntPtr(m_Items.Count + 1);
			m_Items[handle] = item;
			return handle;
		}

		/// <summary>
		/// The item with that handle while it hangs under m_Menu, else null: what
		/// m_Menu.FindMenuItem(Menu.FindHandle, handle) does where items have window handles.
		/// </summary>
		protected MenuItem FindMenuItem(IntPtr handle)
		{
			// The Hashtable indexer gives null for an unknown key such as IntPtr.Zero, and the
			// loop then does not run. Example: the 1x item climbs through Zoom and View to the
			// MainMenu and is returned. If View was left out because UIEnabled is false, View's
			// Parent is null and the result is null.
			MenuItem item = (MenuItem)m_Items[handle];
			for (Menu parent = item; parent != null; parent = parent is MenuItem ? ((MenuItem)parent).Parent : null)
			{
				if (parent == m_Menu)
				{
					return item;
				}
			}
			return null;
		}

		/// <summary>
		/// Every FindMenuItem lookup must reach this root. Each subclass constructor sets it before
		/// calling BuildMenu.
		/// </summary>
		protected Menu m_Menu = null;
		/// <summary>
		/// Maps each id from HandleOf to its MenuItem, and keeps every item it was given, whether
		/// attached or not.
		/// </summary>
		private Hashtable m_Items = new Hashtable();
		/// <summary>
		/// Each handle field is set by the Build*Menu step that creates its item. A later rebuild
		/// overwrites it with the new item's id.
		/// </summary>
		protected IntPtr m_AlwaysOnTopHandle = IntPtr.Zero;
		protected IntPtr m_MaintainPlayerSizeHandle = IntPtr.Zero;
		protected IntPtr m_TVMenuHandle = IntPtr.Zero;
		protected IntPtr m_RadioMenuHandle = IntPtr.Zero;
		protected IntPtr m_MyFeedsMenuHandle = IntPtr.Zero;
        protected IntPtr m_ZoomMenuHandle = IntPtr.Zero;
		protected IntPtr m_AudioMenuHandle = IntPtr.Zero;
		protected IntPtr m_MuteMenuHandle = IntPtr.Zero;
		protected IntPtr m_ShowMenuBarHandle = IntPtr.Zero;
		protected IntPtr m_ShowClockHandle = IntPtr.Zero;
		protected IntPtr m_FullScreenHandle = IntPtr.Zero;
		protected IntPtr m_MinimizeHandle = IntPtr.Zero;
		protected IntPtr m_ShowTitleBarHandle = IntPtr.Zero;
		protected IntPtr m_AutoSignInHandle = IntPtr.Zero;
		protected IntPtr m_RunAtStartupHandle = IntPtr.Zero;
		protected IntPtr m_ChannelWebsiteHandle = IntPtr.Zero;
	}

	[ComVisible(true)]
	/// <summary>
	/// BHO specific main menu generator. This class generates a main window menu.
	/// </summary>
	public class ApplicationMainMenu : ApplicationMenu
	{
		public MainMenu Menu
		{
			get
			{
				return (MainMenu)m_Menu;
			}
		}

		/// <summary>
		/// m_Menu is assigned before BuildMenu because the override adds straight into it.
		/// </summary>
		public ApplicationMainMenu()
		{
			m_Menu = new MainMenu();
			BuildMenu();
		}

		public int Width
		{
			get
			{
				return 275;
			}
		}

		/// <summary>
		/// The top level is Channels, View, Audio, Options and Help, with View and Options added
		/// only when UIEnabled. View, Zoom and Full screen are built and registered either way, so
		/// when they are not added their handles resolve to null.
		/// </summary>
		public override void BuildMenu()
		{
			base.BuildMenu();

			MenuItem ViewMenu = new MenuItem("&View");
			MenuItem ChannelWebsiteMenu = new MenuItem("Channel web site");
			m_ChannelWebsiteHandle = HandleOf(ChannelWebsiteMenu);
			ViewMenu.MenuItems.Add(ChannelWebsiteMenu);
			ViewMenu.MenuItems.Add( BuildZoomMenu() );
			MenuItem FullScreenMenu = new MenuItem("Full screen", new EventHandler(Application.GetApplication().OnFullScreen));
			FullScreenMenu.Enabled = false;
			m_FullScreenHandle = HandleOf(FullScreenMenu);
			FullScreenMenu.Shortcut = Shortcut.CtrlF;
			ViewMenu.MenuItems.Add(FullScreenMenu);

			// In the main menu the channel submenus live under Channels, followed by a separator
			// and Close (Ctrl+X), which calls WindowClose.
			MenuItem ChannelMenu = new MenuItem("&Channels");
			BuildChannelsMenu(ChannelMenu);
			ChannelMenu.MenuItems.Add("-");
			MenuItem ExitMenu = new MenuItem("Close", new EventHandler(Application.GetApplication().WindowClose));
			ChannelMenu.MenuItems.Add(ExitMenu);
			ExitMenu.Shortcut = Shortcut.CtrlX;
			m_Menu.MenuItems.Add(ChannelMenu);
			
			if ( Application.GetApplication().UIEnabled )
			{
				m_Menu.MenuItems.Add(ViewMenu);
			}
			m_Menu.MenuItems.Add( BuildAudioMenu() );
			if ( Application.GetApplication().UIEnabled )
			{
				m_Menu.MenuItems.Add( BuildOptionsMenu() );
			}
			m_Menu.MenuItems.Add( BuildHelpMenu() );
		}
	}

	[ComVisible(true)]
	/// <summary>
	/// BHO specific context/tray menu generator. This class generates a tray or context menu.
	/// </summary>
	public class ApplicationTrayMenu : ApplicationMenu
	{
		public ContextMenu Menu
		{
			get
			{
				return (ContextMenu)m_Menu;
			}
		}
		
		public EventHandler OnPopup;

		public ApplicationTrayMenu()
		{
			m_Menu = new ContextMenu();
			BuildMenu();
		}

		public override void BuildMenu()
		{
			// "Show Quasazo" and its separator are added before anything else, so they stay at
			// the top of the tray menu.
			MenuItem ShowQuasazoMenu = new MenuItem("Show Quasazo", new EventHandler(Application.GetApplication().OnShowQuasazo));
			m_Menu.MenuItems.Add(ShowQuasazoMenu);
			m_Menu.MenuItems.Add(new MenuItem("-"));

			base.BuildMenu();

			// Full screen is created here, before the channel part, but it is added further down
			// and only when UIEnabled.
			MenuItem FullScreenMenu = new MenuItem("Full screen", new EventHandler(Application.GetApplication().OnFullScreen));
			FullScreenMenu.Enabled = false;
			m_FullScreenHandle = HandleOf(FullScreenMenu);
			FullScreenMenu.Shortcut = Shortcut.CtrlF;
			// The channel submenus go straight into the root, so TV, Radio and My Channels are
			// top-level items in the tray menu.
			BuildChannelsMenu(m_Menu);

			m_Menu.MenuItems.Add("-");

			MenuItem ChannelWebsiteMenu = new MenuItem("Channel web site");
			m_ChannelWebsiteHandle = HandleOf(ChannelWebsiteMenu);
			m_Menu.MenuItems.Add(ChannelWebsiteMenu);

			m_Menu.MenuItems.Add("-");

			MenuItem MinimizeMenu = new MenuItem("Minimize", new EventHandler(Application.GetApplication().OnMinimize));
			MinimizeMenu.Enabled = false;
			m_MinimizeHandle = HandleOf(MinimizeMenu);
			// Without UIEnabled, Minimize, Full screen and Zoom stay out of the tray menu even
			// though their handles are recorded.
			if ( Application.GetApplication().UIEnabled )
			{
				m_Menu.MenuItems.Add(MinimizeMenu);
				m_Menu.MenuItems.Add("-");
				m_Menu.MenuItems.Add(FullScreenMenu);
				m_Menu.MenuItems.Add("-");
				m_Menu.MenuItems.Add(BuildZoomMenu());
			}
			m_Menu.MenuItems.Add( BuildAudioMenu() );
			if ( Application.GetApplication().UIEnabled )
			{
				m_Menu.MenuItems.Add( BuildOptionsMenu() );
			}
			m_Menu.MenuItems.Add( BuildHelpMenu() );
			m_Menu.MenuItems.Add("-");
			
			MenuItem SignOutMenu = new MenuItem("Sign out", new EventHandler(Application.GetApplication().OnLogOut));
			m_Menu.MenuItems.Add(SignOutMenu);

			// Exit calls AppClose, whereas the main and context menus end with Close, which calls
			// WindowClose.
			MenuItem ExitMenu = new MenuItem("Exit", new EventHandler(Application.GetApplication().AppClose));
			m_Menu.MenuItems.Add(new MenuItem("-"));
			m_Menu.MenuItems.Add(ExitMenu);
		}
	}

	[ComVisible(true)]
	/// <summary>
	/// BHO specific context/tray menu generator. This class generates a tray or context menu.
	/// </summary>
	public class ApplicationContextMenu : ApplicationMenu
	{
		public ContextMenu Menu
		{
			get
			{
				return (ContextMenu)m_Menu;
			}
		}

		public ApplicationContextMenu()
		{
			m_Menu = new ContextMenu();
			BuildMenu();
		}

		public override void BuildMenu()
		{
			// The context menu is the tray menu without "Show Quasazo", "Sign out" and "Exit". It
			// ends with "Close", which calls WindowClose.
			MenuItem FullScreenMenu = new MenuItem("Full screen", new EventHandler(Application.GetApplication().OnFullScreen));
			FullScreenMenu.Enabled = false;
			m_FullScreenHandle = HandleOf(FullScreenMenu);
			FullScreenMenu.Shortcut = Shortcut.CtrlF;
			BuildChannelsMenu(m_Menu);

			m_Menu.MenuItems.Add("-");

			MenuItem ChannelWebsiteMenu = new MenuItem("Channel web site");
			m_ChannelWebsiteHandle = HandleOf(ChannelWebsiteMenu);
			m_Menu.MenuItems.Add(ChannelWebsiteMenu);

			m_Menu.MenuItems.Add("-");

			MenuItem MinimizeMenu = new MenuItem("Minimize", new EventHandler(Application.GetApplication().OnMinimize));
			MinimizeMenu.Enabled = false;
			m_MinimizeHandle = HandleOf(MinimizeMenu);
			if ( Application.GetApplication().UIEnabled )
			{
				m_Menu.MenuItems.Add(MinimizeMenu);
				m_Menu.MenuItems.Add("-");
				m_Menu.MenuItems.Add(FullScreenMenu);
				m_Menu.MenuItems.Add("-");
				m_Menu.MenuItems.Add(BuildZoomMenu());
			}
			// Audio is added whatever UIEnabled is, as in the other two menus, and it stays
			// disabled until OnFormShown.
			m_Menu.MenuItems.Add( BuildAudioMenu() );
			if ( Application.GetApplication().UIEnabled )
			{
				m_Menu.MenuItems.Add( BuildOptionsMenu() );
			}
			m_Menu.MenuItems.Add( BuildHelpMenu() );

			MenuItem ExitMenu = new MenuItem("Close", new EventHandler(Application.GetApplication().WindowClose));
			ExitMenu.Shortcut = Shortcut.CtrlX;
			m_Menu.MenuItems.Add(new MenuItem("-"));
			m_Menu.MenuItems.Add(ExitMenu);
		}
	}
}
