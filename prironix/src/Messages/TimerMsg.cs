using System;
using AnnealingStream;

namespace prironix.Messages
{
	/// <summary>
	/// Wakes a node's event manager at a time on the TimeNow scale (milliseconds) to deliver the
	/// events then due.
	/// </summary>
	internal class TimerMsg : MsgToDeliver
	{
		public TimerMsg(Node node, long time) : base(node, null, 0)
		{
			fireAt = new DateTime(time * TimeSpan.TicksPerMillisecond);
		}

		public override void Handle(CommsManager mgr)
		{
			destNode.EventManager.ProcessDueEvents();
		}
	}
}
