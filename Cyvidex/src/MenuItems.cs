using System;
using System.Windows.Forms;

namespace Cyvidex
{
	/// <summary>
	/// A channel entry of the channel menus, labelled with the channel's short name.
	/// </summary>
	public class ProgramChannelMenuItem : MenuItem
	{
		public readonly ProgramChannel programChannel;

		public ProgramChannelMenuItem(ProgramChannel programChannel, EventHandler onClick)
			: base(programChannel.ShortName, onClick)
		{
			this.programChannel = programChannel;
		}
	}

	/// <summary>
	/// A zoom step; zoomPercentage is what the window is zoomed to (100 is the normal size).
	/// </summary>
	public class ZoomMenuItem : MenuItem
	{
		public readonly double zoomPercentage;

		public ZoomMenuItem(string text, double ZoomPercentage, EventHandler onClick)
			: base(text, onClick)
		{
			zoomPercentage = ZoomPercentage;
		}
	}

	/// <summary>
	/// The entry under "Channel web site" that opens the link of programChannel.
	/// </summary>
	public class UrlMenuItem : MenuItem
	{
		public ProgramChannel programChannel;

		public UrlMenuItem(ProgramChannel programChannel, EventHandler onClick)
			: base(programChannel.LinkText, onClick)
		{
			this.programChannel = programChannel;
		}
	}
}
