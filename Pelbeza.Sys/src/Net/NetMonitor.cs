/*
 * Samples an adapter's octet counters from IPHelper and turns the difference between two samples
 * into bits per second and running byte totals. The constructor takes the first sample. Each
 * Refresh measures against the previous sample and then makes the current one the new baseline.
 */
using System;
namespace Pelbeza.Sys.Net
{
    public class NetMonitor
    {
        IPHelper ipHelper;
        IPHelper.MIB_IFROW ifRow;
        long lastInOctets;
        long lastOutOctets;
        DateTime lastQueryTime;
        int inBandwidth;
        int outBandwidth;
        int inOctetsCounter;
        int outOctetsCounter;
        public NetMonitor()
        {
			ipHelper=new IPHelper();
            ifRow = ipHelper.GetAdapterEntry;
            lastQueryTime = DateTime.Now;
            lastInOctets = ifRow.dwInOctets;
            lastOutOctets = ifRow.dwOutOctets;
            inOctetsCounter = 0;
            outOctetsCounter = 0;
        }

        public void Refresh()
        {
            DateTime currentTime = DateTime.Now;
            TimeSpan timeElapsed = currentTime - lastQueryTime;
            
            ifRow = ipHelper.GetAdapterEntry;

            // Octets times eight over elapsed seconds: 125000 more octets in 0.5 s gives
            // 2,000,000.
            inBandwidth = (int)(((ifRow.dwInOctets - lastInOctets) * 8) / (timeElapsed.TotalSeconds));
            outBandwidth = (int)(((ifRow.dwOutOctets - lastOutOctets) * 8) / (timeElapsed.TotalSeconds));
            
            inOctetsCounter += (int)(ifRow.dwInOctets - lastInOctets);
            outOctetsCounter += (int)(ifRow.dwOutOctets - lastOutOctets);

            lastQueryTime = currentTime;
            lastInOctets = ifRow.dwInOctets;
            lastOutOctets = ifRow.dwOutOctets;
        }
        
        public int InBandwidth { get { return inBandwidth; } }
        /// <summary>
        /// The rate as a share of the adapter's dwSpeed from the latest sample.
        /// </summary>
        public double InBandwidthPercentage { get { return 100.0 * inBandwidth / ifRow.dwSpeed; } }

        public int OutBandwidth { get { return outBandwidth; } }
        public double OutBandwidthPercentage { get { return 100.0 * outBandwidth / ifRow.dwSpeed; } }

        /// <summary>
        /// Reading returns the octets accumulated since the last read and resets the total to zero.
        /// </summary>
        public int InOctetsCounter { get { int tmp = inOctetsCounter; inOctetsCounter=0; return tmp; } }
        public int OutOctetsCounter { get { int tmp = outOctetsCounter; outOctetsCounter = 0; return tmp; } }



    }
}
