/*
 * Queues statistics events and sends them one at a time to the SOAP client service from a
 * background thread. The constructor reads the service URL and starts the thread, so events added
 * after construction are picked up. Add appends under a lock on the list. Send takes the head,
 * picks the ClientService method by the event's exact runtime type, and removes the head after a
 * success, after three failed attempts, or on any exception. SendAll gives the thread a few
 * seconds to empty the queue at shutdown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Pelbeza.Configuration;
using Pelbeza.Services.WebService;

namespace Cyvidex.Statistics
{
    public class StatisticsQueue
    {

        protected ClientService service = new ClientService();
        protected Thread sendThread = null;
        /// <summary>
        /// Kept in arrival order; changes lock on the list itself, while reads of Count and the
        /// head do not.
        /// </summary>
        protected List<Object> list = new List<Object>();

        public StatisticsQueue()
        {
            service.Url = AppConfig.GetConfig.ReadString(Application.Name + "/configuration/channel/soapservice", "");

            sendThread = new Thread(new ThreadStart(Send));
            sendThread.Name = "StatisticsQueue";
            sendThread.IsBackground = true;
            sendThread.Start();

        }

        public void Add(Object Event)
        {
            lock (list)
            {
                list.Add(Event);
            }
        }

        public void SendAll()
        {
            if (list.Count > 0)
            {
                // Checks once per second for five seconds, then logs how many events are still
                // queued.
                for (int i = 0; i < 5; i++)     // Wait up to 5 seconds to send remaining
                {
                    Thread.Sleep(1000);
                    if (list.Count == 0)
                        return;
                }
                Application.GetApplication().Log.Debug("Failed to send " + list.Count + " statistics events at shutdown");
            }
        }

        protected void Send()
        {
            // Reset only when an event is dropped, not after a success. If A fails twice and then
            // succeeds, B's first failure brings the count to 3 and B is dropped.
            int retries = 0;
            // Checks the queue every 200 ms, without end; the thread is a background thread,
            // so it does not keep the process alive when the application exits.
            while (true)
            {
                if (list.Count > 0) try
                    {
                        bool sendResult = false;
                        object Event = list[0];
                        
                        // The type comparison is exact, so a subclass or any other type matches no
                        // branch. sendResult then stays false, and the event counts as a failed
                        // send.
                        if (Event.GetType() == typeof(StartSessionEvent))
                        {
                            sendResult = service.SendStartSessionEvent((StartSessionEvent) Event);
                        }
                        else if (Event.GetType() == typeof(EndSessionEvent))
                        {
                            sendResult = service.SendEndSessionEvent( (EndSessionEvent) Event);
                        }
                        else if (Event.GetType() == typeof(StartChannelEvent))
                        {
                            sendResult = service.SendStartChannelEvent((StartChannelEvent) Event);
                        }
                        else if (Event.GetType() == typeof(EndChannelEvent))
                        {
                            sendResult = service.SendEndChannelEvent((EndChannelEvent) Event);
                        }
                        else if (Event.GetType() == typeof(LoginEvent))
                        {
                            sendResult = service.SendLoginEvent( (LoginEvent) Event);
                        }
                        else if (Event.GetType() == typeof(LogoutEvent))
                        {
                            sendResult = service.SendLogoutEvent( (LogoutEvent) Event);
                        }
                        
                        if (!sendResult)
                        {
                            retries++;
                            if (retries < 3)
                            {
                                // continue skips the 200 ms sleep, so the head is retried at once.
                                continue;
                            }
                            retries = 0;
                            Application.GetApplication().Log.Debug("Failed sending channel statistics event " + Event.GetType().FullName);
                        }
                        lock (list)
                        {
                            list.RemoveAt(0);
                        }

                    }
                    catch(Exception ex)
                    {
                        Application.GetApplication().Log.Debug(ex.Message, ex);
                        // An exception drops the head with no retry.
                        lock (list)
                        {
                                list.RemoveAt(0);
                        }
                    }
                // Polls the queue every 200 ms when it is empty or after each removal.
                Thread.Sleep(200);
            }

        }




    }
}
