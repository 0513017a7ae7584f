using System;
using System.Reflection;
using AnnealingStream;
using log4net;

namespace prironix.Messages
{
	/// <summary>
	/// An item of the comms message queue, due at fireAt. This base delivers an event to a local
	/// node; the subclasses do the comms layer's own timed work.
	/// </summary>
	internal class MsgToDeliver
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public DateTime fireAt;
		public Node destNode;
		public Event msg;

		public MsgToDeliver(Node destNode, Event msg, long delayMs)
		{
			this.destNode = destNode;
			this.msg = msg;
			fireAt = DateTime.Now.AddMilliseconds(delayMs);
		}

		/// <summary>
		/// Hands the event to the node's event manager; a failure is logged so that the event loop
		/// goes on.
		/// </summary>
		public virtual void Handle(CommsManager mgr)
		{
			try
			{
				destNode.EventManager.RegisterLocalEvent(msg, 0);
			}
			catch (Exception e)
			{
				log.Error("Problem delivering " + msg, e);
			}
		}
	}
}
