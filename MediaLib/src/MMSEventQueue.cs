/*
 * A timed event queue: QueueEvent files an event under its absolute due time and returns that time
 * as a handle, CancelEvents and ClearEvents only flag events as deleted, and HandleEvents runs due
 * events in time order for up to a given number of milliseconds. All members share the sorted
 * dictionary, which also serves as their lock, and a manual-reset event that QueueEvent signals so
 * a waiting HandleEvents rechecks the queue at once. Flagged events stay queued until their time
 * comes and are then dropped unrun.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using log4net;

namespace MediaLib
{
    /// <summary>
    /// 支持定时执行 支持取消执行
    /// </summary>
    internal class MMSEventQueue
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// QueueEvent signals this to cut HandleEvents' wait short, and HandleEvents resets it
        /// after each wait.
        /// </summary>
        private ManualResetEvent eventSemaphore = new ManualResetEvent(false);
        public delegate void MmsEventHandler(object state);
        public delegate void MmsExceptionHandler(Exception e);
        /// <summary>
        /// Keyed by due time in DateTime ticks (100 ns units), so the first key is the earliest;
        /// events with the same tick share a list and run in the order they were queued.
        /// </summary>
        SortedDictionary<long, LinkedList<MmsEvent>> eventQueue = new SortedDictionary<long, LinkedList<MmsEvent>>();
        /// <summary>
        /// The returned tick is the only handle CancelEvents accepts.
        /// </summary>
        public long QueueEvent(MmsEvent mmsEvent, int msTimeout)
        {
            DateTime dtNow = DateTime.Now;
            dtNow = dtNow.AddMilliseconds(msTimeout);
            long timeoutTick = dtNow.Ticks;
            lock (eventQueue)
            {
                LinkedList<MmsEvent> eventList;
                if (!eventQueue.ContainsKey(timeoutTick))
                {
                    eventList = new LinkedList<MmsEvent>();
                    eventList.AddLast(mmsEvent);
                    eventQueue.Add(timeoutTick, eventList);
                }
                else
                {
                    eventList = eventQueue[timeoutTick];
                    eventList.AddLast(mmsEvent);
                }
                // Wakes HandleEvents so that a new event due before its current wait target isn't
                // delayed.
                eventSemaphore.Set();
            }
            return timeoutTick;
        }
        /// <summary>
        /// A tick with no bucket, such as one that has already run, is ignored; matching events are
        /// only flagged here and are skipped when they come due.
        /// </summary>
        public void CancelEvents(long timeoutTick, MmsEventType type)
        {
            lock (eventQueue)
            {
                if (eventQueue.ContainsKey(timeoutTick))
                {
                    LinkedList<MmsEvent> eventList = eventQueue[timeoutTick];
                    foreach (MmsEvent mmsEvent in eventList)
                    {
                        if (type == mmsEvent.Type)
                        {
                            mmsEvent.IsDeleted = true;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns once the clock passes now + maxTime, but a due bucket is always finished first,
        /// so slow handlers can make it overrun.
        /// </summary>
        public void HandleEvents(int maxTime)
        {
            DateTime dtNow = DateTime.Now;
            dtNow = dtNow.AddMilliseconds(maxTime);
            // 循环执行事件的时间点
            long maxTimeTick = dtNow.Ticks;
            // Each pass runs every due bucket, then sleeps until the earliest remaining due time
            // or the deadline, whichever comes first.
            while (true)
            {
                // 获取下次应该执行的时间点
                long waitTick = maxTimeTick;
                dtNow = DateTime.Now;
                long currentTick = dtNow.Ticks;
                lock (eventQueue)
                {
                    while (true)
                    {
                        SortedDictionary<long, LinkedList<MmsEvent>>.KeyCollection.Enumerator ee = eventQueue.Keys.GetEnumerator();
                        if (ee.MoveNext())
                        {
                            if (ee.Current <= currentTick)
                            {
                                // 需要执行这些事件
                                LinkedList<MmsEvent> events = eventQueue[ee.Current];
                                while (events.Count > 0)
                                {
                                    MmsEvent mmsEvent = events.First.Value;

                                    // Handlers run inside the lock, so QueueEvent and CancelEvents
                                    // calls from other threads block until they return.
                                    if (!mmsEvent.IsDeleted && mmsEvent.Handler != null)
                                    {
                                        try
                                        {
                                            mmsEvent.Handler(mmsEvent.State);
                                        }
                                        catch (Exception e)
                                        {
                                            // A handler failure is logged and passed on, but it
                                            // doesn't stop the rest of the bucket.
                                            log.Error(e);
                                            if (mmsEvent.ExceptionHandler != null)
                                            {
                                                mmsEvent.ExceptionHandler(e);
                                            }
                                        }
                                    }
                                    events.RemoveFirst();
                                }
                                eventQueue.Remove(ee.Current);

                                // The time is read again because handlers take time, which lets
                                // later buckets that became due run in this same pass.
                                dtNow = DateTime.Now;
                                currentTick = dtNow.Ticks;
                                continue;
                            }
                            else if (ee.Current < waitTick)
                            {
                                waitTick = ee.Current;
                            }
                        }
                        break;
                    }
                }
                if (currentTick > maxTimeTick)
                {
                    //太忙 时间不够 先返回再说
                    break;
                }
                // Converts ticks to milliseconds: a target 2,500,000 ticks ahead waits 250 ms.
                eventSemaphore.WaitOne((int)((waitTick - currentTick) / 10000), false);
                eventSemaphore.Reset();
            }
        }
        /// <summary>
        /// Flags every queued event, but the buckets stay until HandleEvents reaches their time.
        /// </summary>
        public void ClearEvents()
        {
            lock (eventQueue)
            {
                SortedDictionary<long, LinkedList<MmsEvent>>.KeyCollection.Enumerator ee = eventQueue.Keys.GetEnumerator();
                while (ee.MoveNext())
                {
                    LinkedList<MmsEvent> events = eventQueue[ee.Current];
                    foreach (MmsEvent mmsEvent in events)
                    {
                        mmsEvent.IsDeleted = true;
                    }
                }
            }
        }
    }
}
