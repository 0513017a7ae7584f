namespace Pelbeza.Services.ChannelManager
{	
	/// <summary>
	/// Event handler for channel manager interfaces..
	/// </summary>
	public delegate void ControlMessageArrivedEventHandler(object sender, ControlMessageEventArgs e);
}
