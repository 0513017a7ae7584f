/*
 * Resolves host names through the system DNS with a two-second limit and, when that fails, falls
 * back to addresses registered by hand in a per-process table. GetHostByName starts an
 * asynchronous lookup, and its callback fills a shared state object and signals it. RegisterHost
 * appends entries to the fallback table. ModifyUrl uses the fallback only when live resolution
 * fails, rewriting the URL's host to the first registered address.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Collections;

namespace Pelbeza.Sys.Net
{
    public class DnsCache
    {

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Created on first read of Instance and reused afterwards; the constructor is private, so
        /// this is the only way to get one.
        /// </summary>
        private static DnsCache instance;
        public static DnsCache Instance
        {
            get
            {
                if (instance == null)
                    instance = new DnsCache();

                return instance;
            }
        }

        private DnsCache() { }

        /// <summary>
        /// Maps a host name to an array of the addresses added through RegisterHost, in the order
        /// they were registered.
        /// </summary>
        private System.Collections.Hashtable addresses = new System.Collections.Hashtable();

        public IPAddress[] GetHostByName(string hostName, out bool isResolved)
        {
            IPAddress[] ret;
            isResolved = false;
            try{
                GetHostState state = new GetHostState();
                // The callback sets the state's event only after copying the result, so the wait
                // below either sees a filled entry or times out.
                Dns.BeginGetHostEntry(hostName, new AsyncCallback(OnDnsGetHostEntryResult), state);

                // A timeout, a lookup whose callback failed without signalling, or an empty
                // address list all become a SocketException and take the fallback path.
                if (!state.asyncEvent.WaitOne(2000, false) || state.entries.AddressList.Length < 1)
                    throw new System.Net.Sockets.SocketException();

                isResolved = true;
                return state.entries.AddressList;
            }catch(Exception ex){
                log.Error(ex);
                if (ex is System.Net.Sockets.SocketException)
                {
                    Debug.WriteLine(ex.Message);
                }
                else if (ex is System.TypeInitializationException)
                {
                    Debug.WriteLine(ex.Message);
                }
                else
                {
                    Debug.WriteLine(ex.Message);
                }
            }finally{
                // Runs on both paths, but its value is only returned after an exception, because a
                // successful try has already returned the live list; it is null when the host was
                // never registered.
                ret = (IPAddress[])addresses[hostName];
            }
            return ret;
        }

        /// <summary>
        /// Copies the address list, aliases and name into the caller's state; any error is
        /// swallowed, which leaves the event unset so the caller's wait expires.
        /// </summary>
        private void OnDnsGetHostEntryResult(IAsyncResult result)
        {
            try
            {
                IPHostEntry iphe = Dns.EndGetHostEntry(result);
                ((GetHostState)result.AsyncState).entries.AddressList = (IPAddress[])iphe.AddressList.Clone();
                ((GetHostState)result.AsyncState).entries.Aliases = (String[])iphe.Aliases.Clone();
                ((GetHostState)result.AsyncState).entries.HostName = iphe.HostName;
                ((GetHostState)result.AsyncState).asyncEvent.Set();
            }
            catch
            {
                // Data was not found
            }
        }

        private class GetHostState
        {
            public ManualResetEvent asyncEvent = new ManualResetEvent(false);
            public IPHostEntry entries = new IPHostEntry();
        }

        public void RegisterHost(string hostName, string address)
        {
            IPAddress[] tmpAddresses = (IPAddress[])addresses[hostName];
            if (tmpAddresses!=null)
            {
                IPAddress[] newAdresses = new IPAddress[tmpAddresses.Length+1];
                tmpAddresses.CopyTo(newAdresses, 0);
                newAdresses[tmpAddresses.Length] = IPAddress.Parse(address);
                addresses[hostName] = newAdresses;
            }
            else
            {
                tmpAddresses = new IPAddress[1];
                tmpAddresses[0] = IPAddress.Parse(address);
                addresses.Add(hostName, tmpAddresses);          
            }
        }

        public void ModifyUrl(string urlIn, out string urlOut)
        {
            System.Uri uri = new Uri(urlIn);
            if (uri.HostNameType == UriHostNameType.Dns)
            {
                bool resolved=true;
                IPAddress[] hostIPs = Instance.GetHostByName(uri.Host,out resolved);
                if (!resolved && hostIPs != null && hostIPs.Length>0)
                {
                    //Modificar la URL con una IP
                    urlOut = urlIn.Replace(uri.Host, hostIPs[0].ToString());
                    return;
                }
            }
            urlOut = urlIn;
        }
    }
}
