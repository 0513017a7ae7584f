using System;

using Pelbeza.Services.ChannelManager.Channels;

namespace Pelbeza.Services.ChannelManager.Interfaces
{
	/// <summary>
	/// Summary description IAsyncProtocolClient.
	/// </summary>
	public interface IAsyncProtocolClient
	{
		/// <summary>
		/// Gets or sets the parent async channel.
		/// </summary>
		AsyncChannel Parent { get; set; }

		/// <summary>
		/// Receive method on asynchronous protocol client.
		/// </summary>
		/// <param name="Uri">The uri to receive from.</param>
		/// <returns>The messages received.</returns>
		ControlMessage[] Receive(string Uri);
	}
}
