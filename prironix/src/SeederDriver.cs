using System;
using System.Net;
using System.Collections;
using Pelbeza.Sys.Net;
using System.Reflection;
using log4net;

namespace prironix {
    
    
    /// <summary>
    /// The seeder driver supplies the peer space driver with a list
    /// of relay servers that can be used.
    /// </summary>
    public class SeederDriver : AnnealingStream.ISeeder {
  
        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
		/// A list of relay server IPEndPoints to use
		/// </summary>
		private ArrayList relayArray;

        #region SeederDriver constructors
        /// <summary>
        /// A null or empty relayURL yields an empty relay list. Any failure while resolving falls
        /// back to exactly one endpoint.
        /// </summary>
        public SeederDriver(string relayURL) {
            relayArray = new ArrayList();
            try {
                // May throw an exception if relayURL==""
                if ((relayURL != null) && !(relayURL.Equals(""))) {
                    bool success = true;
                    IPAddress[] tmpIPArray = Pelbeza.Sys.Net.DnsCache.Instance.GetHostByName(relayURL, out success);
                    if (!success) {
                        log.Warn("DNS server couldn't resolve host " + relayURL);
                    }
                    for (int i = 0; i < tmpIPArray.Length; i++) {
                        relayArray.Add(new IPEndPoint(tmpIPArray[i], 22472));
                    }
                }
            } catch (Exception e) {
                log.Error("Problem creating SeederDriver.", e);
                // Endpoints added before the failure are discarded, so only the single fallback
                // remains.
                relayArray = new ArrayList();
				
				// Trap improperly formatted IP addresses and cope.
				IPAddress ipOut = null;
				try {
					// IPAddress.Parse throws on null as well as on malformed text, and both cases
					// end in the fixed fallback address.
					ipOut = IPAddress.Parse( relayURL );
				}
				catch( Exception ) {
					ipOut = null;
				}
				if( ipOut != null ) {
					relayArray.Add( new IPEndPoint( ipOut, 22472 ) );
				}
				else {
                    relayArray.Add(new IPEndPoint(IPAddress.Parse("203.0.113.10"), 22472));
				}
            }
        }

        public SeederDriver(IPEndPoint relay) {
            relayArray = new ArrayList();
            // A null relay gives an empty list.
            if (relay != null) {
                relayArray.Add(relay);
            }
        }
        #endregion


        /// <summary>
        /// Returns a list of relay servers known to this driver
        /// </summary>
        public ArrayList GetRelayServers() {
            // The internal list itself is returned, so changes made by the caller alter this
            // driver's relays.
            return relayArray;
        }
    } //SeederDriver
} // namespace prironix
