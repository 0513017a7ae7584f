using System;
#if COMPACTFRAMEWORK
using System.Windows.Forms.Design;
#else
using System.Drawing.Design;
#endif
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Runtime.InteropServices;

using Pelbeza.SplitStream.Interfaces;
using Pelbeza.SplitStream.Provider;
using Pelbeza.SplitStream.StreamPipe;
using Pelbeza.StatisticsInterfaces;
using Pelbeza.Sys.Net;

using Microsoft.Win32;

using Pelbeza.Security;

namespace Cyvidex
{
	[ComVisible(true)]
	public class ApplicationMenuStrip : IProgramChannelManagerObserver, IPlayerControllerObserver, IFormUIObserver
	{
		public string AlwaysOnTopHandle
		{
			get{return m_AlwaysOnTopHandle;}
		}

		public string MaintainPlayerSizeHandle
		{
			get{return m_MaintainPlayerSizeHandle;}
		}

		public string ChannelMenuHandle
		{
			get{return m_ChannelMenuHandle;}
		}

		public string ZoomMenuHandle
		{
			get{return m_ZoomMenuHandle;}
		}

		public string MuteMenuHandle
		{
			get{return m_MuteMenuHandle;}
		}

		public string ShowMenuBarHandle
		{
			get{return m_ShowMenuBarHandle;}
		}

		public string ShowClockHandle
		{
			get{return m_ShowClockHandle;}
		}

		public string FullScreenHandle
		{
			get{return m_FullScreenHandle;}
		}

		public string ShowTitleBarHandle
		{
			get { return m_ShowTitleBarHandle; }
		}
		

		public void EnableMenuItems(bool Enable)
		{
			for(int i = 0; i < m_Menu.Items.Count - 1; i++)
			{
				m_Menu.Items[i].Enabled = Enable;
			}
		}
		protected MenuStrip m_Menu = null;

		protected string m_AlwaysOnTopHandle = "AlwaysOnTop";
		protected string m_MaintainPlayerSizeHandle = "MaintainSize";
		protected string m_ChannelMenuHandle = "Channels";
		protected string m_ZoomMenuHandle = "Zoom";
		protected string m_MuteMenuHandle = "Mute";
		protected string m_ShowMenuBarHandle = "ShowMenuBar";
		protected string m_ShowClockHandle = "ShowClock";
		protected string m_FullScreenHandle = "FullScreen";
		protected string m_ShowTitleBarHandle = "ShowTitleBar";
		
		public void CheckMenuItem(string Id, bool bCheck)
		{
			ToolStripItem[] menus = m_Menu.Items.Find(Id, true);
			if(menus.Length != 0)
			{
				ToolStripMenuItem menuItem = (ToolStripMenuItem)menus[0];
				menuItem.Checked = bCheck;
			}
		}

		public void EnableMenuItem(string Id, bool bEnable)
		{
			ToolStripItem[] menus = m_Menu.Items.Find(Id, true);
			if(menus.Length != 0)
			{
				menus[0].Enabled = bEnable;
			}
		}

		public virtual void BuildMenu()
		{
			
		}

		public virtual ToolStripMenuItem BuildZoomMenu()
		{
			ToolStripMenuItem zoomMenu = new ToolStripMenuItem("Zoom");
			zoomMenu.Name = m_ZoomMenuHandle;
			Shortcut[] shortcuts = new Shortcut[] 
			{
				Shortcut.Ctrl1,
				Shortcut.Ctrl2,
				Shortcut.Ctrl3,
				Shortcut.Ctrl4,
				Shortcut.Ctrl5,
				Shortcut.Ctrl6,
				Shortcut.Ctrl7,
				Shortcut.Ctrl8
			};
			int i = 0;
			for(double zoom = 25.0; zoom <= 200.0; zoom += 25.0)
			{
				ZoomMenuStripItem zoomMenuItem = new ZoomMenuStripItem(zoom,
					new EventHandler(Application.GetApplication().OnZoom));
				i++;
				zoomMenu.DropDownItems.Add(zoomMenuItem);
			}
			return zoomMenu;
		}

		public virtual ToolStripMenuItem BuildAudioMenu()
		{
			ToolStripMenuItem audioMenu = new ToolStripMenuItem("Audio");
			ToolStripMenuItem volumeIncreaseItem = new ToolStripMenuItem("Increase Volume", null,
				new EventHandler(Application.GetApplication().OnVolumeIncrease));
			ToolStripMenuItem volumeDecreaseItem = new ToolStripMenuItem("Decrease Volume", null,
				new EventHandler(Application.GetApplication().OnVolumeDecrease));
			ToolStripMenuItem muteItem = new ToolStripMenuItem("Mute", null,
				new EventHandler(Application.GetApplication().OnMute));
				muteItem.Name = m_MuteMenuHandle;

			audioMenu.DropDownItems.Add(muteItem);
			audioMenu.DropDownItems.Add(volumeIncreaseItem);
			audioMenu.DropDownItems.Add(volumeDecreaseItem);
			return audioMenu;
		}

		public virtual ToolStripMenuItem BuildHelpMenu()
		{
			ToolStripMenuItem helpMenu = new ToolStripMenuItem("&Help");
			ToolStripMenuItem helpItem = new ToolStripMenuItem("Help", null,
				new EventHandler(Application.GetApplication().OnHelp));
			ToolStripMenuItem feedbackMenu = new ToolStripMenuItem("Feedback", null,
				new EventHandler(Application.GetApplication().OnFeedback));
			ToolStripMenuItem supportMenu = new ToolStripMenuItem("Support", null,
				new EventHandler(Application.GetApplication().OnSupport));
			ToolStripMenuItem aboutMenu = new ToolStripMenuItem("About Quasazo", null,
				new EventHandler(Application.GetApplication().OnShowAbout));
			helpMenu.DropDownItems.Add(helpItem);
			helpMenu.DropDownItems.Add(feedbackMenu);
			helpMenu.DropDownItems.Add(supportMenu);
			helpMenu.DropDownItems.Add(aboutMenu);
			return helpMenu;
		}

		public virtual ToolStripMenuItem BuildOptionsMenu()
		{
			ToolStripMenuItem alwaysOnTopMenuItem = new ToolStripMenuItem("Always on top", null,
				new EventHandler(Application.GetApplication().OnChangeAlwaysOnTop));
			alwaysOnTopMenuItem.Name = m_AlwaysOnTopHandle;

			ToolStripMenuItem maintainPlayerSizeMenuItem = new ToolStripMenuItem("Fit Video to Window", null,
				new EventHandler(Application.GetApplication().OnChangeMaintainPlayerSize));
			maintainPlayerSizeMenuItem.Name = m_MaintainPlayerSizeHandle;

			ToolStripMenuItem showMenuBarMenuItem = new ToolStripMenuItem("Show Menubar", null,
				new EventHandler(Application.GetApplication().OnChangeShowMenuBar));
			showMenuBarMenuItem.Name = m_ShowMenuBarHandle;

			ToolStripMenuItem showTitleBarMenuItem = new ToolStripMenuItem("Show Titlebar", null,
				new EventHandler(Application.GetApplication().OnChangeShowTitleBar));
			showTitleBarMenuItem.Name = m_ShowTitleBarHandle;

			ToolStripMenuItem showClockMenuItem = new ToolStripMenuItem("Show Clock", null,
				new EventHandler(Application.GetApplication().OnChangeShowClock));
			showClockMenuItem.Name = m_ShowClockHandle;

			ToolStripMenuItem optionMenu = new ToolStripMenuItem("&Options");
			optionMenu.DropDownItems.AddRange(new ToolStripItem[] {alwaysOnTopMenuItem, maintainPlayerSizeMenuItem, showMenuBarMenuItem, showTitleBarMenuItem, showClockMenuItem});
			return optionMenu;
		}
		#region IProgramChannelManagerObserver Members

		public void OnNewChannel(ProgramChannel programChannel)
		{
			ProgramChannelMenuStripItem programChannelMenuStripItem = new ProgramChannelMenuStripItem(programChannel,
				new EventHandler(Application.GetApplication().OnTuneChannel));

			ToolStripItem[] foundMenu = m_Menu.Items.Find(m_ChannelMenuHandle, true);
			ToolStripMenuItem channelMenu = (ToolStripMenuItem)foundMenu[0];
		
			// Channels are alphabetical so need to insert new channel into right place
			int iPosition = 0;
			foreach(ToolStripMenuItem mi in channelMenu.DropDownItems)
			{
				if(mi.Text.CompareTo(programChannelMenuStripItem.Text) < 0)
					iPosition++;
				else
					break;
			}
			channelMenu.DropDownItems.Insert(iPosition, programChannelMenuStripItem);
		}

		public void OnRemoveChannel(string channelName)
		{
			ToolStripItem[] foundMenu = m_Menu.Items.Find(m_ChannelMenuHandle, true);
			ToolStripMenuItem channelMenu = (ToolStripMenuItem)foundMenu[0];
			foreach(ProgramChannelMenuStripItem programChannelMenuStripItem in channelMenu.DropDownItems)
			{
				if(programChannelMenuStripItem.programChannel.GetChannelName.Equals(channelName))
				{
					channelMenu.DropDownItems.Remove(programChannelMenuStripItem);
					break;
				}
			}
		}

		public void OnChannelCurrentProgramChanged(string channelName)
		{
			
		}

		#endregion

		#region IPlayerControllerObserver Members

		public void OnChannelChanged(ProgramChannel programChannel)
		{
			ToolStripItem[] foundMenu = m_Menu.Items.Find(m_ChannelMenuHandle, true);
			ToolStripMenuItem channelMenu = (ToolStripMenuItem)foundMenu[0];
			if(channelMenu != null)
			{
				foreach(ProgramChannelMenuStripItem programChannelMenuStripItem in channelMenu.DropDownItems)
				{
					if(programChannel != null && programChannelMenuStripItem.programChannel.GetChannelName.Equals(programChannel.ChannelId))
					{
						programChannelMenuStripItem.Checked = true;
					}
					else
					{
						programChannelMenuStripItem.Checked = false;
					}
				}
			}
		}

		#endregion
		#region IFormUIObserver Members

		public void OnFormReady(object sender, object state)
		{
			
		}

		public void OnFormClosed(object sender, object state)
		{
			
		}

		public void OnFormShown(object sender, object state)
		{
			
		}

		public void OnFormHidden(object sender, object state)
		{
			
		}

		public void OnFormZoomed(object sender, object state)
		{
			double zoom = (double)state;
			ToolStripItem[] foundMenu = m_Menu.Items.Find(m_ZoomMenuHandle, true);
			ToolStripMenuItem zoomMenu = (ToolStripMenuItem)foundMenu[0];
			for(int i = 0; i < zoomMenu.DropDownItems.Count; i++)
			{
				ZoomMenuStripItem zoomMenuItem = (ZoomMenuStripItem)zoomMenu.DropDownItems[i];
				if(zoomMenuItem.zoomPercentage == zoom)
				{
					zoomMenuItem.Checked = true;
				}
				else
				{
					zoomMenuItem.Checked = false;
				}
			}
		}

		public void OnFormMuteChanged(object sender, object state)
		{
			bool muted = (bool)state;
			ToolStripItem[] foundMenu = m_Menu.Items.Find(m_MuteMenuHandle, true);
			ToolStripMenuItem muteMenuItem = (ToolStripMenuItem)foundMenu[0];
			muteMenuItem.Checked = muted;
		}

		public void OnFormWindowStateChanged(object sender, object state)
		{
			
		}

		public void OnFormSilverlightReady(object sender, object state)
		{
			
		}
		#endregion
	}

	public class ZoomMenuStripItem : ToolStripMenuItem
	{
		public readonly double zoomPercentage;

		private void InitializeComponent()
		{
		}

		public ZoomMenuStripItem(double ZoomPercentage, EventHandler onClick) : 
			base(ZoomPercentage.ToString() + "%", null, onClick)
		{
			zoomPercentage = ZoomPercentage;
		}

		public ZoomMenuStripItem(double ZoomPercentage, ToolStripMenuItem[] items) : base(ZoomPercentage.ToString() + "%", null, items)
		{
			zoomPercentage = ZoomPercentage;
		}
	}

	public class ProgramChannelMenuStripItem : ToolStripMenuItem
	{
		public readonly ProgramChannel programChannel;

		private void InitializeComponent()
		{
			
		}

		public ProgramChannelMenuStripItem(ProgramChannel programChannel, EventHandler onClick)
			: base(programChannel.ShortName, null, onClick)
		{
			this.programChannel = programChannel;
		}

		public ProgramChannelMenuStripItem(ProgramChannel programChannel, ToolStripMenuItem[] items) :
			base(programChannel.ShortName, null, items)
		{
			this.programChannel = programChannel;
		}
	}

}
