using System;
using System.Reflection;
using System.Collections;
using System.Threading;

namespace prironix
{
	/// <summary>
	/// Summary description for LossMonitor.
	/// </summary>
	internal class LossMonitor
	{
		protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		
		/// <summary>
		/// Numbers from a sequence that seems to have restarted go into lowerSequences, the rest
		/// into higherSequences. Loss is counted as the gaps within each list.
		/// </summary>
		private ArrayList lowerSequences;
		private ArrayList higherSequences;
		private int firstSinceReset;
		/// <summary>
		/// Percentage of lost packets from which a channel counts as congested.
		/// </summary>
		public const double MAX_LOSS_ALLOWED_FOR_CONGESTION = CommsConsts.CHANNEL_MAX_FAILURE_PERCENT;

		public LossMonitor()
		{
			lowerSequences = new ArrayList();
			higherSequences = new ArrayList();
			firstSinceReset = -1;
		}


		/// <summary>
		/// Duplicates are ignored. A number up to 5 below the current low mark counts as late and
		/// lowers that mark. Anything further below counts as a restart and goes into the lower
		/// list.
		/// </summary>
		public void SequenceNumberReceived(int seqNum)
		{
			//this section is a bit complicated and sits near dubious, but it seems to work
			if(firstSinceReset == -1)
			{
                //init firstSinceReset
				firstSinceReset = seqNum;
				if(!higherSequences.Contains(seqNum))
				{
					higherSequences.Add(seqNum);
				}
			}
			else
			{
				if(seqNum >= firstSinceReset) //received a sequence number bigger than firstSinceReset so definitely add it
				{
					if(!higherSequences.Contains(seqNum))
					{
						higherSequences.Add(seqNum);
					}
				}
				else
				{
					// most likely just a bit late received packet, not a 'restart' of the sequence
					if(seqNum >= firstSinceReset - 5)
					{
						if(!higherSequences.Contains(seqNum))
						{
							higherSequences.Add(seqNum);
						}
						
						//reset the 'seq restart' number, though do not start a completely new list, as this packet could have been very late.
						firstSinceReset = seqNum;
					}
					//seqnum gives a very good indications of a seq restart (minus 5 used if packets received out of order)
					else
					{
						if(!lowerSequences.Contains(seqNum))
						{
							lowerSequences.Add(seqNum);
						}
					}
				}
			}	
		}
		
		
		/// <summary>
		/// Gives true when the percent lost is at least the threshold. The counters are always
		/// cleared, even for 2 or fewer samples, when it gives false.
		/// </summary>
		public bool IsLossRateExceededAndReset(double lossRateThreshold)
		{
			try
			{
				//if there have been at least 2 packets received, otherwise statistics are bollocks
				if((higherSequences.Count + lowerSequences.Count) > 2)
				{
					int totalLostCount = 0;
					
					Monitor.Enter(this);
					try
					{
						// Do TPCP seq num stuff first...
						//----------------------------------------------------------------------------------
						int higherLostCount = 0;
						if (higherSequences.Count > 0)
						{
							higherSequences.Sort();
							// The gap count is span minus received. For example, receiving 10, 11
							// and 14 gives a span of 5 minus 3, so 2 are lost.
							int higherDifference = (int)higherSequences[higherSequences.Count-1] - (int)higherSequences[0] + 1;
							higherLostCount = higherDifference - higherSequences.Count;
						}
						
						int lowerLostCount = 0;
						if (lowerSequences.Count > 0)
						{
							lowerSequences.Sort();
							int lowerDifference = (int)lowerSequences[lowerSequences.Count-1] - (int)lowerSequences[0] + 1;
							lowerLostCount = lowerDifference - lowerSequences.Count;
						}
					
						totalLostCount = higherLostCount + lowerLostCount;
					}
					finally
					{
						Monitor.Exit(this);
					}
					// ----------------------------------------------------------------------------------
					
					double lossRate = ((double)totalLostCount / (double)(higherSequences.Count + lowerSequences.Count)) * 100;
					
					// Now reset all values in every variable of the object...
					higherSequences = new ArrayList();
					lowerSequences = new ArrayList();
					firstSinceReset = -1;
                    
                    if( lossRate >= lossRateThreshold )
                    {
						return true;
                    }
				}
				
				higherSequences = new ArrayList();
				lowerSequences = new ArrayList();
				firstSinceReset = -1;
			}
			catch(Exception e)
			{
				log.Error(e);
			}
			return false;
		}
	}
}
