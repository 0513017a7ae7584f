/*
 * Keeps one timer per ISchedulable in a Hashtable keyed by the object, so each object has at most
 * one live schedule. Every Add first calls Remove to dispose any earlier timer, then builds a
 * timer that calls the object's ISchedulerCallback and stores it under a lock. ChangeScheduleTime
 * reschedules the stored timer in place, and Remove disposes it.
 */
using System.Threading;
using System.Collections;
using Pelbeza.Services.ChannelManager.Interfaces;
using log4net;

namespace Pelbeza.Services.ChannelManager.Schedulers
{
	/// <summary>
	/// Schedules ISchedulable callbacks on thread-pool timers. Times are given in seconds and
	/// turned into milliseconds.
	/// </summary>
	public sealed class SimpleScheduler : IScheduler
	{
                private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
                /// <summary>
                /// Keys are matched through the objects' own Equals and GetHashCode. Writes take a
                /// lock on this table.
                /// </summary>
                private Hashtable activeTimers = new Hashtable();

                public SimpleScheduler()
                {
                    log.Debug("SimpleScheduler: created");
                }

                /// <summary>
                /// The first tick comes after one second. Adding the same object again replaces its
                /// timer.
                /// </summary>
                public void Add(ISchedulable obj, int pollInterval)
                {
                    Remove(obj);
                    log.Debug("SimpleScheduler: An object was added to the schedule - poll interval " + pollInterval.ToString());
                    TimerCallback callback;
                    // The event is only passed as the timer's state, so the callback receives it
                    // as its argument. Nothing in this class sets it or waits on it.
                    AutoResetEvent autoEvent = new AutoResetEvent(false);
                    callback = new TimerCallback(obj.ISchedulerCallback);
                    // For example, pollInterval 5 gives a first call after 1000 ms and then one
                    // every 5000 ms. A pollInterval of 0 gives a period of 0, so the callback runs
                    // only once.
                    Timer stateTimer =
                    new Timer(callback, autoEvent, 1000, pollInterval * 1000);
                    lock (activeTimers)
                        activeTimers[obj] = stateTimer;
                }

                public void Add(ISchedulable obj, int dueTime, int pollInterval)
                {
                    Remove(obj);
                    log.Debug("SimpleScheduler: An object was added to the schedule - due time " + dueTime.ToString()+" poll interval " + pollInterval.ToString());
                    TimerCallback callback;
                    AutoResetEvent autoEvent = new AutoResetEvent(false);
                    callback = new TimerCallback(obj.ISchedulerCallback);
                    // For example, dueTime 10 and pollInterval 60 give a first call after 10000 ms
                    // and then one every 60000 ms. A dueTime of 0 starts the first call at once.
                    Timer stateTimer =
                        new Timer(callback, autoEvent, dueTime * 1000, pollInterval * 1000);
                    lock (activeTimers)
                        activeTimers[obj] = stateTimer;
                }

                public void Add(ISchedulable obj, object stateInfo, int dueTime, int pollInterval)
                {
                    Remove(obj);
                    log.Debug("SimpleScheduler: An object was added to the schedule - due time " + dueTime.ToString() + " poll interval " + pollInterval.ToString());
                    TimerCallback callback = new TimerCallback(obj.ISchedulerCallback);
                    // In this overload the callback receives the caller's stateInfo as its
                    // argument.
                    Timer stateTimer =
                        new Timer(callback, stateInfo, dueTime * 1000, pollInterval * 1000);
                    lock (activeTimers)
                        activeTimers[obj] = stateTimer;
                }

                public void Remove(ISchedulable obj)
                {
                    log.Debug("SimpleScheduler: An object was removed from the schedule");
                    // This read is done outside the lock, so it can race with Add and Remove on
                    // other threads.
                    Timer stateTimer = (Timer)activeTimers[obj];
                    if (stateTimer != null)
                    {
                         lock (activeTimers)
                            activeTimers.Remove(obj);
                        // Dispose does not wait for a callback that is already running.
                        stateTimer.Dispose();
                    }
                }

                public void ChangeScheduleTime(ISchedulable obj, int dueTime, int pollInterval)
                {
                    log.Debug("SimpleScheduler: An object was changed - due time " + dueTime.ToString() + " poll interval " + pollInterval.ToString());
                    Timer stateTimer = (Timer)activeTimers[obj];
                    if (stateTimer != null)
                    {
                        // Does nothing for an object that was never added.
                        stateTimer.Change(dueTime * 1000, pollInterval * 1000);
                    }
                }
	}
}
