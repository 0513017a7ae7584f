using System.Threading;
using Pelbeza.Sys;
using Xunit;

namespace Cyvidex.Tests
{
    public class MsgQueueTests
    {
        [Fact]
        public void DequeueWaitsForEnqueueFromAnotherThread()
        {
            MsgQueue queue = new MsgQueue();
            object got = null;
            Thread reader = new Thread(() => got = queue.Dequeue());
            reader.Start();

            Assert.False(reader.Join(200));
            queue.Enqueue("first");
            queue.Enqueue("second");
            Assert.True(reader.Join(5000));

            Assert.Equal("first", got);
            Assert.Equal(1, queue.Count);
            Assert.Equal("second", queue.Dequeue());
        }
    }
}
