using System;
using System.Threading;

namespace Cyvidex.Tests
{
    /// <summary>
    /// Waits for what other threads, timers or the window's messages bring about.
    /// </summary>
    internal static class Wait
    {
        /// <summary>Pumps the thread's window messages until done holds or the seconds pass; done's last value.</summary>
        internal static bool Until(Func<bool> done, int seconds = 10)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < end; Thread.Sleep(10))
                System.Windows.Forms.Application.DoEvents();
            return done();
        }
    }
}
