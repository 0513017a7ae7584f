/*
 * A self-rescheduling watchdog that moves the comms manager through its relay-failure recovery
 * states, one transition per run. Each run first compares the current time with the run time the
 * previous run recorded, and forces a restart if this run is more than two minutes late. It then
 * advances mgr.commsFailureState by one step, shutting down the relay client, starting the relay
 * search thread and firing rejoin events as each state requires. Each step also picks the delay
 * before the next run. The finally block always records the expected next run time and queues a
 * new watchdog with that delay, so the chain continues even if a step throws.
 */
using System;
using System.Threading;
using AnnealingStream;
using log4net;
using Pelbeza.Sys.Net;
using System.Reflection;



namespace prironix.Messages
{
	internal class CommsFailureWatchDogMessage:MsgToDeliver
	{
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


		public CommsFailureWatchDogMessage( long delay )
            : base(null, null, delay)
        {
        }

		public override void Handle( CommsManager mgr )
		{
			#region Long error checker for ultra-extreme failures

			// Zero means no run has been recorded yet, so the first run skips the lateness check.
			if( mgr.expectedNextFailureWatchDogRun != 0 )
			{
                // Lateness in milliseconds is current UTC ticks minus the recorded expected ticks,
                // divided by ticks per millisecond; e.g. a run 150 s late gives 150000, which is
                // over the limit.
                long realDelay = (NTPClockSingleton.Instance.Clock.UTC.Ticks - mgr.expectedNextFailureWatchDogRun)/TimeSpan.TicksPerMillisecond;
				if( realDelay > 120000 ) // if this routine is delayed by 2 minutes, bad networking thread blocking issue.  kill attept.
				{
					mgr.fireRejoinEvent( false );
					if( mgr.commsRelayClient != null )
					{
						mgr.commsRelayClient.Shutdown();
					}
					mgr.commsFailureState = CommsManager.CommsFailureStates.Restarting;	
				}					
			}
            #endregion

			// Default of 10 s between runs; some transitions below override it.
			long timerNext = 10000;
			try
			{
                #region State Machine
                if (mgr.commsFailureState != CommsManager.CommsFailureStates.NoCommFailure)
				{
					switch( mgr.commsFailureState )
					{
						case CommsManager.CommsFailureStates.NewFailureDetected:
							mgr.commsFailureState = CommsManager.CommsFailureStates.WaitingForServerRestart;
                            //everytime newfailure is detected, the timer goes back to the inital value
							timerNext = 30000;
							break;
						case CommsManager.CommsFailureStates.WaitingForServerRestart:
							if( mgr.commsRelayClient == null )
							{
								log.Error( "Never had a connection to a relay.  Attempting to connect." );
								mgr.commsFailureState = CommsManager.CommsFailureStates.Restarting;
							}
							// This is reached only when a client exists; a stopped client moves to
							// RestartingClient with delay 0, so the restart starts on the next run
							// without waiting.
							if( mgr.commsRelayClient != null && !mgr.commsRelayClient.IsRunning )
							{
								mgr.commsFailureState = CommsManager.CommsFailureStates.RestartingClient;
								timerNext = 0;
							}
							break;
						case CommsManager.CommsFailureStates.RestartingClient:
							mgr.fireRejoinEvent( false );
							if( mgr.commsRelayClient != null )
							{
								mgr.commsRelayClient.Shutdown();
							}
							mgr.commsFailureState = CommsManager.CommsFailureStates.Restarting;
							break;
						case CommsManager.CommsFailureStates.Restarting:
							if( mgr.commsRelayClient != null )
							{
								mgr.commsRelayClient.Shutdown();
							}
							// Cleared before the search thread starts, so a true left from an
							// earlier search is not read as success by WaitingForNewRelay.
							mgr.newRelaySuccess = false;
							Thread routine = new Thread( new ThreadStart( mgr.HandleRelayServerFailureTimerThread ) );
							routine.Start();
							mgr.commsFailureState = CommsManager.CommsFailureStates.WaitingForNewRelay;
							break;
						case CommsManager.CommsFailureStates.WaitingForNewRelay:
							if( mgr.newRelaySuccess )
							{
								// On success with no local node the state stays WaitingForNewRelay
								// and is checked again on the next run.
								if( mgr.commsLocalNode != null )
								{
									mgr.commsFailureState = CommsManager.CommsFailureStates.NewRelayFound;
								}
							}
							else // no new relay found yet, try again
							{
								mgr.commsFailureState = CommsManager.CommsFailureStates.Restarting;
								timerNext = 5000;
							}
							break;
						case CommsManager.CommsFailureStates.NewRelayFound:
							mgr.commsFailureState = CommsManager.CommsFailureStates.WaitingForServerRestart;
							mgr.fireRejoinEvent( true );
							break;
                        #endregion
					}
				}
			}
            #region Finally
            finally
            {
                mgr.expectedNextFailureWatchDogRun = NTPClockSingleton.Instance.Clock.UTC.Ticks + timerNext * TimeSpan.TicksPerMillisecond;
                mgr.msgQueue.Add(new CommsFailureWatchDogMessage(timerNext));
            } 
            #endregion
		}

	}


}
