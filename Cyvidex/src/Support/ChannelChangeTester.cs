/*
 * Steps the player through channels for testing channel changes. Start tunes the controller to the
 * default channel when no channel is active, and otherwise to the manager's next channel. It then
 * starts a timer whose Elapsed handler calls Start again. A media server error restarts that
 * timer. Connect, Disconnect and channel-change notifications are only traced.
 */
using System;
using System.Diagnostics;

namespace Cyvidex.Support
{
	using StreamPipe=Pelbeza.SplitStream.StreamPipe;
	using IMediaServerObserver=Pelbeza.SplitStream.StreamPipe.IMediaServerObserver;

	public class ChannelChangeTester : IPlayerControllerObserver, IMediaServerObserver
    {
        protected ProgramChannelManager manager = null;
        protected PlayerController controller = null;

        /// <summary>
        /// 60000 ms gives one channel change a minute. AutoReset is true by default, so calling
        /// Start again only keeps a running timer going.
        /// </summary>
        protected System.Timers.Timer nextChannelTimer = new System.Timers.Timer(60000);

        public ChannelChangeTester(PlayerController Controller, ProgramChannelManager Manager)
        {
            manager = Manager;
            controller = Controller;
            nextChannelTimer.Elapsed += new System.Timers.ElapsedEventHandler(ChannelTimer_Elapsed);
        }

        /// <summary>
        /// With no SynchronizingObject set, this runs on a thread-pool thread, so Tune is called
        /// from there.
        /// </summary>
        private void ChannelTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.Start();
        }

        public void Start()
        {
            ProgramChannel channel = null;
    
            if (controller.ActiveChannel == null)
            {
                channel = (ProgramChannel)manager.Channels[manager.DefaultChannelId];
            }
            else
            {
                channel = manager.GetNextChannel(controller.ActiveChannel.ChannelId);
            }
            controller.Tune(channel.ChannelId, channel.TreeBuilderUrl, 
                            channel.CDNUrl, channel.PoolServerUrl, channel.MediaProfile, channel.GetExponent);
            nextChannelTimer.Start();
        }

        #region "IMediaServerObserver Members"

        public void Connect(string serverUrl)
        {
            Trace.WriteLine("Channel Tester - MMS Connect");
        }

        public void Disconnect()
        {
            Trace.WriteLine("Channel Tester - MMS Disconnect");
        }

        public void OnError(object sender, String state)
        {
            Trace.WriteLine("Channel Tester - MMS Error");

            // Stopping before starting resets the countdown, so the next change comes a full
            // minute after the error.
            nextChannelTimer.Stop();
            nextChannelTimer.Start();
        }

        #endregion

        #region "IPlayerControllerObserver"

        public void OnChannelChanged(ProgramChannel programChannel)
        {
            Trace.WriteLine("Channel Tester - Player Controller Channel Changed");
        }

        #endregion
    }

}
