/*
 * Provides two counting semaphores with the same Acquire and Release shape. Semaphore keeps its
 * count in managed code, guards it with a lock object and wakes waiters with Monitor pulses.
 * NativeSemaphore wraps a kernel semaphore handle, created and released through Kernel32, and
 * keeps its own count alongside it for the Count property.
 */
using System;
using System.Threading;
using Pelbeza.Sys.OS.Interop;
using System.Reflection;

namespace Pelbeza.Sys.OS
{
    public sealed class Semaphore
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public const int maximumCounter = 0x2000;
        private int maxCount;
        private int count;
        private object lockObject;

        public Semaphore(int maxCount)
            : this(maxCount, 0)
        {
        }

        /// <summary>
        /// Out-of-range limits fall back to maximumCounter; the starting count is capped at the
        /// maxCount argument and floored at zero, so Semaphore(10, 15) starts at 10.
        /// </summary>
        public Semaphore(int maxCount, int initialCount)
        {
            if (maxCount > maximumCounter || maxCount < 0)
                this.maxCount = maximumCounter;
            else
                this.maxCount = maxCount;
            if (initialCount > maxCount)
                this.count = maxCount;
            else
                if (initialCount < 0)
                this.count = 0;
            else
                this.count = initialCount;
            lockObject = new object();
        }

        public bool Acquire(int msTimeout)
        {
            lock (lockObject)
            {
                // This loops because a PulseAll wakes every waiter but only some may find the
                // count above zero; each new wait gets the full msTimeout again, so the total wait
                // can exceed it.
                while (count == 0)
                {
                    bool ret = false;

                    try
                    {
                        ret = Monitor.Wait(lockObject, msTimeout);
                      
                    }
                    catch (Exception ex)
                    {
                        // If Wait does not acquire the lock, then this thread main
                        // main the lock on lockObject.  When we exit the lock statement,
                        // then we will call Monitor.Exit, which may fail because
                        // we don't hold the lock.  This is what a finally clause might
                        // normally be used for, but C# does not allow statements
                        // like break and return in a finally clause.
                        log.Error(ex);
                        Monitor.Pulse(lockObject);
                        throw ex;
                    }
                    // Monitor.Wait returned false: the time ran out without a pulse, and the count
                    // is left untouched.
                    if (!ret) return false; // time-out
                }
                count--;
            }
            return true;
        }
        public bool Acquire()
        {
            return Acquire(Timeout.Infinite);
        }
        /// <summary>
        /// Never waits: it returns false at once when the count is zero.
        /// </summary>
        public bool TryAcquire()
        {
            lock (lockObject)
            {
                if (count == 0)
                    return false;
                count--;
            }
            return true;
        }
        /// <summary>
        /// Both checks happen before any change, so a failed call leaves the count as it was.
        /// Example with maxCount 5 and count 2: Release(3) returns 2 and sets the count to 5, while
        /// Release(4) would throw.
        /// </summary>
        public int Release(int count)
        {
            if (count < 1)
                throw new Exception("SFSemaphore: could not increment counter by zero or negative value");
            int previousCount;
            lock (lockObject)
            {
                if (this.count + count > maxCount)
                {
                    throw new Exception("SFSemaphore: counter overflow");
                }
                previousCount = this.count;
                this.count += count;
                // Wakes all waiters, because one Release can free more than one slot.
                Monitor.PulseAll(lockObject);
            }
            return previousCount;
        }
        public int Release()
        {
            return Release(1);
        }
    }
    public sealed class NativeSemaphore : IDisposable
    {
        public const int maximumCounter = 0x2000;
        private int maxCount;
        private int count;
        private IntPtr handle;
        public NativeSemaphore(int maxCount)
            : this(maxCount, 0)
        {
        }
        public NativeSemaphore(int maxCount, int initialCount)
        {
            count = initialCount;
            this.maxCount = maxCount;
            handle = Kernel32.CreateSemaphoreA(IntPtr.Zero, count, maxCount, null);
        }
      
        /// <summary>
        /// The kernel handles the wait; the local count is only decremented after the wait
        /// succeeds.
        /// </summary>
        public bool Acquire(int timeout)
        {
                if (Kernel32.WaitForSingleObject(handle, timeout) != Kernel32.WAIT_OBJECT_0)
                    return false;
                Interlocked.Decrement(ref count);
                return true;
        }
       
        public bool Acquire()
        {
            // -1 is the Win32 INFINITE wait.
            return Acquire(-1);
        }
        public int Release(int count)
        {
            if (!(count > 0))
                throw new ArgumentOutOfRangeException("count <= 0");
            int ret;
            // Releases one unit per call, for count calls, so the returned value is the previous
            // count that the last call reported through ret.
            do
            {
                Kernel32.ReleaseSemaphore(handle, 1, out ret);
                Interlocked.Increment(ref this.count);
                count--;
            } while (count > 0);
            return ret;
        }
        public int Release()
        {
            int ret = Release(1);
            return ret;
        }
       
        /// <summary>
        /// The locally tracked count, not queried from the kernel.
        /// </summary>
        public int Count
        {
            get { return count; }
        }
        public void Dispose()
        {
            Kernel32.CloseHandle(handle);
        }
    }
}
