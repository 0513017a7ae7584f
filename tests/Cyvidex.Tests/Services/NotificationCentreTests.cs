using System;
using System.Collections;
using System.IO;
using System.Threading;
using Pelbeza.Services.ChannelManager;
using Pelbeza.Services.Notification;
using Xunit;

namespace Cyvidex.Tests
{
    public class NotificationCentreTests
    {
        private static ArrayList Listen(NotificationCentre centre)
        {
            ArrayList shown = ArrayList.Synchronized(new ArrayList());
            centre.TextMessageEvent += (sender, e) => shown.Add(e.Message.Body);
            return shown;
        }

        /// <summary>The centre's timer raises messages too, so wait a little for the count.</summary>
        private static void WaitFor(ArrayList shown, int count)
        {
            Wait.Until(() => shown.Count >= count, 2);
            Assert.Equal(count, shown.Count);
        }

        /// <summary>
        /// The program's own messages (tweet results, the welcome message) are shown once: the
        /// next start's centre, over the same folder, shows none of them again.
        /// </summary>
        [Fact]
        public void RaisesDueMessagesWaitsForTheirEventAndShowsNoneAgainAtTheNextStart()
        {
            string dir = Path.Combine(Path.GetTempPath(), "Messages-" + Guid.NewGuid());
            Assert.Throws<DirectoryNotFoundException>(() => new NotificationCentre(dir));
            Directory.CreateDirectory(dir);
            NotificationCentre centre = new NotificationCentre(dir);
            ArrayList shown = Listen(centre);

            centre.GenerateTextMessage(NotificationMessage.eDisplayMethod.BALLOON, "now", "Tweet!", null, DateTime.MinValue, TimeSpan.Zero, 5000);
            WaitFor(shown, 1);

            ControlMessage waiting = centre.BuildTextMessageExtended(NotificationMessage.eDisplayMethod.BALLOON, "on show", "Hi", null, DateTime.MinValue, TimeSpan.Zero, 5000, "http://x/");
            waiting.AddHeader("notification_event", "uishown");
            centre.MessageArrived(waiting);
            centre.OnEvent(this, new NotificationCentreEventArgs("uiloaded"));
            Thread.Sleep(1200);
            Assert.Single(shown);
            Assert.Single(Directory.GetFiles(dir));

            centre.OnEvent(this, new NotificationCentreEventArgs("uishown"));
            WaitFor(shown, 2);
            Assert.Equal("on show", shown[1]);

            ArrayList again = Listen(new NotificationCentre(dir));
            Thread.Sleep(1200);
            Assert.Empty(again);
            Directory.Delete(dir, true);
        }
    }
}
