/*
 * Periodic maintenance step: it runs a relay cache cycle, drops local-node entries last seen more
 * than 13 seconds ago, and queues itself again 5 seconds later.
 */
using System;
using System.Collections;
using AnnealingStream;
using log4net;
using System.Reflection;



namespace prironix.Messages
{
	internal class CommsMaintenanceMessage:MsgToDeliver
	{
	    private static ILog log 
	    = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	    

		public CommsMaintenanceMessage(long delay):base(null, null, delay)
		{
		}
		public override void Handle( CommsManager mgr )
		{
            #region Cache Cycle
            RelayCache.Instance.RunCycle();
            #endregion

            #region Local Nodes Expire
            lock (mgr.foundLocalNodesTime)
            {
				// The expiry pass runs only when more than one entry exists, so a lone entry is
				// never expired.
				if( mgr.foundLocalNodesTime.Count > 1 ) // always have at least one node...
				{
					ArrayList removeQueue = new ArrayList();
					try
					{
						// Stale keys are collected first and removed after the loop, because
						// removing from a Hashtable while enumerating its keys throws.
						foreach( NodeIdAddressBind key in mgr.foundLocalNodesTime.Keys )
						{
							long ticks = DateTime.Now.Ticks - ((DateTime)mgr.foundLocalNodesTime[key]).Ticks;
							if( ticks > TimeSpan.TicksPerMillisecond*13000 )
							{
								removeQueue.Add( key );
							}
						}
						foreach( NodeIdAddressBind key in removeQueue )
						{
							mgr.foundLocalNodesTime.Remove( key );
						}
					}
					catch( Exception ex )
					{
                        log.Error("Problem in Comms Maintain (localNodes).", ex);
					}
				}
            }
            #endregion

			mgr.msgQueue.Add( new CommsMaintenanceMessage( 5000 ) ); // fire again in 5 sec
		}
	}
}
