using System.Collections;
using System.Threading;

namespace Pelbeza.Sys
{
    /// <summary>
    /// A thread-safe first-in first-out queue whose Dequeue waits until an item is there.
    /// </summary>
    public class MsgQueue
    {
        private Queue queue = new Queue();

        public void Enqueue(object item)
        {
            lock (queue)
            {
                queue.Enqueue(item);
                Monitor.Pulse(queue);
            }
        }

        public object Dequeue()
        {
            lock (queue)
            {
                while (queue.Count == 0)
                {
                    Monitor.Wait(queue);
                }
                return queue.Dequeue();
            }
        }

        public int Count
        {
            get
            {
                lock (queue)
                {
                    return queue.Count;
                }
            }
        }
    }
}
