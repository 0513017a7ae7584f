using System;
using System.Collections;
using System.Reflection;
using log4net;

namespace AnnealingStream
{
	/// <summary>
	/// Holds a node's local events by the time they are due. The timer is asked to wake the node
	/// once per new time point; the comms layer then calls ProcessDueEvents.
	/// </summary>
	public class EventManager
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		internal Timer time;
		private Node node;
		private IEventQueue queue = new SimpleEventQueue();

		public EventManager(Timer time, Node node)
		{
			this.time = time;
			this.node = node;
		}

		/// <summary>
		/// Queues an event for delivery to this node delay milliseconds from now.
		/// </summary>
		public void RegisterLocalEvent(Event e, long delay)
		{
			bool created;
			long point = time.TimeNow() + delay;
			queue.InsertEvent(point, e, out created);
			if (created)
			{
				time.RegisterTimer(point, node);
			}
		}

		/// <summary>
		/// Delivers every event that is due, those of one time point in the order they were
		/// registered, each on its own so that one failing event does not stop the others or the
		/// caller's loop.
		/// </summary>
		public void ProcessDueEvents()
		{
			long next = queue.GetNextTime();
			while (next != -1 && next <= time.TimeNow())
			{
				ArrayList due = new ArrayList();
				for (ListElement el = queue.GetNextEvents(); el != null; el = el.next)
				{
					due.Insert(0, el.store);
				}
				foreach (Event e in due)
				{
					try
					{
						node.ProcessEvent(e);
					}
					catch (Exception ex)
					{
						log.Error("Error delivering " + e.GetType().Name, ex);
					}
				}
				next = queue.GetNextTime();
			}
		}
	}
}
