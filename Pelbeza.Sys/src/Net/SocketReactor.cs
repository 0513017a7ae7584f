/*
 * Drives a select-based event loop for sockets: callers register a SocketEventHandler per socket
 * with a bit mask of input, output and error interest, then call HandleEvents repeatedly.
 * Registration fills a socket-to-handler table and three interest lists, each guarded by its own
 * lock. HandleEvents copies those lists, passes the copies to Socket.Select, then looks up each
 * ready socket's handler and calls HandleInput, HandleOutput or HandleError. A handler that
 * returns false loses that interest, and once no interest remains it is closed and disposed. While
 * the table is empty, HandleEvents sleeps on an event that the first registration signals.
 */
using System;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Collections;
using log4net;

namespace Pelbeza.Sys.Net
{
    /// <summary>
    /// non-blocking socket I/O event handler
    /// Fast I/O without blocking socket but using select model to check socket
    /// </summary>
    public sealed class SocketReactor : IDisposable
    {
        //non-blocking socket handler list
        private readonly Hashtable handlerList = new Hashtable();

        //cache select handle socket list
        private readonly ArrayList readSocketList = new ArrayList();
        private readonly ArrayList writeSocketList = new ArrayList();
        private readonly ArrayList errorSocketList = new ArrayList();

        //cache select result socket list
        private ArrayList readList = new ArrayList();
        /// <summary>
        /// Select removes every socket that is not ready from the lists it is given, so these
        /// copies are refilled from the interest lists before each call and afterwards hold only
        /// the ready sockets.
        /// </summary>
        private ArrayList writeList = new ArrayList();
        private ArrayList errorList = new ArrayList();

        //to awake select handler
        private AutoResetEvent waitEvent = new AutoResetEvent(false);

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Register a IO handler for a Socket
        /// </summary>
        /// <param name="socket">monitored Socket</param>
        /// <param name="handler">handler</param>
        /// <param name="handleEventType">SOCKET_INPUT_EVENT, SOCKET_OUTPUT_EVENT, or SOCKET_ERROR_EVENT as handler type</param>
        public bool RegisterHandler(Socket socket, SocketEventHandler handler, int handleEventType)
        {
            // A null socket or handler is refused with false before any state changes.
            if (socket == null || null == handler)
                return false;

            // Count is taken before the add so the change from empty to non-empty can be detected
            // at the end.
            int hashtableSize = handlerList.Count;
            lock (handlerList)
            {
                try
                {
                    // Hashtable.Add throws ArgumentException when the socket already has an entry;
                    // the catch below handles that case.
                    handlerList.Add(socket, handler);
                    handler.HandlerType |= handleEventType;
                    handler.Handle = socket;
                }
                catch (ArgumentException e)
                {
                    log.Error(e);
                    // Registering again with the same handler object just ORs in the new bits, so
                    // an input handler that later registers output ends up with both. A different
                    // handler for an already registered socket is rejected with false, and the
                    // interest lists are left unchanged.
                    SocketEventHandler usedHandler = (SocketEventHandler)handlerList[socket];
                    if (ReferenceEquals(usedHandler, handler))
                    {
                        usedHandler.HandlerType |= handleEventType;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            //register socket which to handle
            if ((handleEventType & (int)SocketEventType.SOCKET_INPUT_EVENT) > 0)
            {
                lock (readSocketList)
                {
                    // The Contains check keeps each socket at most once per list, so repeated
                    // registrations do not make Select report it twice.
                    if (!readSocketList.Contains(socket))
                        readSocketList.Add(socket);
                }
            }

            if ((handleEventType & (int)SocketEventType.SOCKET_OUTPUT_EVENT) > 0)
            {
                lock (writeSocketList)
                {
                    if (!writeSocketList.Contains(socket))
                        writeSocketList.Add(socket);
                }
            }

            if ((handleEventType & (int)SocketEventType.SOCKET_ERROR_EVENT) > 0)
            {
                lock (errorSocketList)
                {
                    if (!errorSocketList.Contains(socket))
                        errorSocketList.Add(socket);
                }
            }

            // Signals only on the first handler, waking a HandleEvents call that is waiting
            // because the table was empty.
            if (hashtableSize == 0 && handlerList.Count > 0)
                waitEvent.Set();

            return true;
        }

        /// <summary>
        /// Remove a Socket IO handler
        /// </summary>
        /// <param name="socket">Socket to remove</param>
        /// <param name="handleEventType">remove specific type IO handler, or all handler when handlerType is -1</param>
        public void RemoveHandler(Socket socket, int handleEventType)
        {
            if (null == socket)
                return;

            bool handlerRemoved = false;
            SocketEventHandler eventHandler = null;
            lock (handlerList)
            {
                if (handlerList.ContainsKey(socket))
                {
                    eventHandler = (SocketEventHandler)handlerList[socket];
                    // Clears only the requested bits; passing -1 clears them all, because ~(-1) is
                    // 0.
                    eventHandler.HandlerType &= ~handleEventType;

                    if ((handleEventType & (int)SocketEventType.SOCKET_INPUT_EVENT) > 0)
                    {
                        lock (readSocketList)
                        {
                            readSocketList.Remove(socket);
                        }
                    }

                    if ((handleEventType & (int)SocketEventType.SOCKET_OUTPUT_EVENT) > 0)
                    {
                        lock (writeSocketList)
                        {
                            writeSocketList.Remove(socket);
                        }
                    }

                    if ((handleEventType & (int)SocketEventType.SOCKET_ERROR_EVENT) > 0)
                    {
                        lock (errorSocketList)
                        {
                            errorSocketList.Remove(socket);
                        }
                    }

                    // The handler leaves the table only when no interest bit remains, while its
                    // removal from the interest lists above happens in either case.
                    if (eventHandler.HandlerType == (int)SocketEventType.SOCKET_NO_EVENT)
                    {
                        handlerList.Remove(socket);
                        handlerRemoved = true;
                    }
                }
            }

            // Close and dispose run after the lock is released, so the handler's own code does not
            // run while handlerList is held.
            if (eventHandler != null && handlerRemoved)
            {
                eventHandler.HandleClose(socket);
                eventHandler.Dispose();
            }
        }


        /// <summary>
        /// Call this method to handle all monitored socket I/O event
        /// if no handler exist, wait until new handler was registed
        /// </summary>
        /// <param name="mstimeout">time to monitor socket I/O events</param>
        public bool HandleEvents(int mstimeout)
        {
            // With nothing registered, waits on waitEvent for up to 20 times mstimeout. TimeSpan
            // ticks are 100 ns, so 10000 ticks make 1 ms, and an mstimeout of 50 gives 1000 ms.
            // RegisterHandler's Set ends the wait early.
            if (handlerList.Count == 0)
            {
                //no socket handler is exist
                waitEvent.WaitOne(new TimeSpan(10000L * mstimeout * 20L), false);
                return true;
            }

            //clear copy sockets
            readList.Clear();
            writeList.Clear();
            errorList.Clear();

            //copy current monitored socket
            lock (readSocketList)
            {
                // Each list is copied under its own lock, so other threads can register or remove
                // sockets while Select blocks on the copies.
                readList.AddRange(readSocketList);
            }

            lock (writeSocketList)
            {
                writeList.AddRange(writeSocketList);
            }

            // Select below takes its timeout in microseconds, so 1000 * mstimeout waits mstimeout
            // milliseconds.
            lock (errorSocketList)
            {
                errorList.AddRange(errorSocketList);
            }

            //socket select
            Socket.Select(readList, writeList, errorList, 1000 * mstimeout);

            object eventHandler = null;
            foreach (object socket in readList)
            {
                Socket handle = (Socket)socket;
                eventHandler = null;
                // The handler is looked up again under the lock because an earlier callback in
                // this pass may have removed it; a socket with no entry is skipped.
                lock (handlerList) {
                    if (handlerList.Contains(handle)) {
                        eventHandler = handlerList[handle];                        
                    }
                }
                if (eventHandler != null ) {
                    SocketEventHandler handler = (SocketEventHandler)eventHandler;
                    // A false return drops only input interest, and RemoveHandler closes and
                    // disposes the handler if that was its last interest. The loop walks the copy,
                    // so this removal does not disturb the iteration.
                    if (!handler.HandleInput(handle)) RemoveHandler(handle, (int)SocketEventType.SOCKET_INPUT_EVENT);
                }                
            }

            foreach (object socket in writeList)
            {
                Socket handle = (Socket)socket;
                eventHandler = null;
                lock (handlerList)
                {
                    if (handlerList.Contains(handle))
                    {
                        eventHandler = handlerList[handle];
                    }
                }
                if (eventHandler != null)
                {
                    SocketEventHandler handler = (SocketEventHandler)eventHandler;
                    // As with input, a false return removes output interest and may close the
                    // handler.
                    if (!handler.HandleOutput(handle)) RemoveHandler(handle, (int)SocketEventType.SOCKET_OUTPUT_EVENT);
                }
            }

            foreach (object socket in errorList)
            {
                Socket handle = (Socket)socket;
                eventHandler = null;
                lock (handlerList)
                {
                    if (handlerList.Contains(handle))
                    {
                        eventHandler = handlerList[handle];
                    }
                }
                if (eventHandler != null)
                {
                    SocketEventHandler handler = (SocketEventHandler)eventHandler;
                    // A handler already removed during the read or write loops of this pass is
                    // skipped by the lookup above.
                    if (!handler.HandleError(handle)) RemoveHandler(handle, (int)SocketEventType.SOCKET_ERROR_EVENT);
                }

            }

            // Every path returns true.
            return true;
        }

        /// <summary>
        /// retrieve handler of specified socket
        /// </summary>
        /// <param name="socket">socket to retrieve handler</param>
        /// <returns>handler of specified socket</returns>
        public SocketEventHandler GetHandler(Socket socket)
        {
            // Returns null for a socket that has no handler registered.
            SocketEventHandler handler = null;
            lock (handlerList)
            {
                if (handlerList.Contains(socket))
                {
                    handler = (SocketEventHandler)handlerList[socket];
                }
            }
            return handler;            
        }


        /// <summary>
        /// clear all cached socket
        /// </summary>
        public void Dispose()
        {
            // Only the per-pass copies are emptied; registered handlers, interest lists and
            // waitEvent are left as they are.
            readList.Clear();
            writeList.Clear();
            errorList.Clear();
        }

    }
}
