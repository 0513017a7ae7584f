/*
 * Schedules events at Ticks points, an Int64 alias, and returns the next ones due.
 */
using System;

namespace AnnealingStream
{
	using Ticks = Int64;

	public interface IEventQueue
	{
		ListElement InsertEvent(Ticks point, Event obj, out bool created);
	
		Ticks GetNextTime();

		ListElement GetNextEvents();
	}
}
