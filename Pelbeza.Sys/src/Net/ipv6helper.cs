/*
 * Finds and configures this machine's IPv6 addresses by running the Windows netsh and ipv6
 * command-line tools and scanning their text output. LocalPublicIP tries a native public address,
 * then a 6to4 address, then a Teredo address, and caches the first non-null result in a static
 * field that every instance shares. The three address lookups each run the same netsh query, split
 * its output into lines and take the last space-separated word of matching lines; they differ only
 * in which line prefixes and address tests they accept. The remaining methods start Teredo, read
 * its settings or install the IPv6 stack.
 */
using System;
using System.Net;
using System.Diagnostics;
using System.Threading;

namespace Pelbeza.Sys.Net
{
	public class IPv6Helper
	{
		/// <summary>
		/// Static, so one cached address serves every instance; it stays null, and the lookups
		/// rerun on each access, until one of them succeeds.
		/// </summary>
		private static IPAddress localPublicIP = null;

		public IPAddress LocalPublicIP
		{
			get 
			{	
				if (localPublicIP != null)
				{
					return localPublicIP;
				}
				else
				{	
					// try for a static IPv6 address first
					if(this.GetPublicAddress() != null)
					{
						// The lookup runs a second time here, starting another netsh process, and
						// the stored address comes from this second call.
						localPublicIP = this.GetPublicAddress();
					}
					else
					{
						if(this.Get6to4Address() != null)
						{
							localPublicIP = this.Get6to4Address();
						}
						else
						{
							if(this.GetTeredoAddress() != null)
							{
								localPublicIP = this.GetTeredoAddress();
							}
						}
					}	
					// Still null when all three lookups returned null.
					return localPublicIP;
				}
			}
		}
		
		// check for native IPv6 connectivity
		public IPAddress GetPublicAddress()
		{
			// netsh exists only on Windows; elsewhere there is no IPv6 address to report.
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
				return null;
			// Standard output is read to the end before WaitForExit so the child cannot block on a
			// full output pipe.
			Process netshProcess = new Process();
			netshProcess.StartInfo.CreateNoWindow = true;
			netshProcess.StartInfo.UseShellExecute = false;
			netshProcess.StartInfo.RedirectStandardOutput = true;
			netshProcess.StartInfo.FileName = "netsh";
			netshProcess.StartInfo.Arguments = "interface ipv6 show address";
			netshProcess.Start();
			string output = netshProcess.StandardOutput.ReadToEnd();
			netshProcess.WaitForExit();
				
			// Splitting on both CR and LF leaves empty strings between lines; these never start
			// with "Public" and are passed over.
			string[] lines = output.Split(Environment.NewLine.ToCharArray());
			
			string adr = null;
			bool found = false;
			// The bound lines.Length - 1 leaves the last element unexamined, and the loop ends at
			// the first accepted address.
			for( int i=0; i < lines.Length - 1 && !found; i++)
			{
				// look for public addresses
				if (lines[i].StartsWith("Public"))
				{
					char[] delims = {' '};
					string[] words = lines[i].Split(delims);
					// The address is the line's last space-separated word, e.g. a line ending in "
					// 2001:db8::5" yields "2001:db8::5", which is neither Teredo nor 2002-prefixed
					// and so is accepted.
					adr = words[words.Length-1];
					// ensure the address we are getting isn't a Teredo (2001:0::/32) or 6to4 (2002::/16) addr
					// those are not regular IPv6
					if (!IsTeredo(adr) && !adr.StartsWith("2002"))
					{
						found = true;
					}
				}
			}	
			
			// Null tells LocalPublicIP to try the next kind of address.
			if (found == true)
				return IPAddress.Parse(adr);
			else 
				return null;
		}

		// check for 6to4 connectivity
		public IPAddress Get6to4Address()
		{
			// netsh exists only on Windows; elsewhere there is no IPv6 address to report.
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
				return null;
			Process netshProcess = new Process();
			netshProcess.StartInfo.CreateNoWindow = true;
			netshProcess.StartInfo.UseShellExecute = false;
			netshProcess.StartInfo.RedirectStandardOutput = true;
			netshProcess.StartInfo.FileName = "netsh";
			netshProcess.StartInfo.Arguments = "interface ipv6 show address";
			netshProcess.Start();
			string output = netshProcess.StandardOutput.ReadToEnd();
			netshProcess.WaitForExit();
				
			string[] lines = output.Split(Environment.NewLine.ToCharArray());
			
			string adr = null;
			bool found = false;
			for( int i=0; i < lines.Length - 1 && !found; i++)
			{
				// look for public or other addresses
				if (lines[i].StartsWith("Public") || lines[i].StartsWith("Other"))
				{
					char[] delims = {' '};
					string[] words = lines[i].Split(delims);
					adr = words[words.Length-1];
					// Matching is on the text prefix alone, so any address written as "2002..." on
					// a "Public" or "Other" line counts as 6to4.
					if (adr.StartsWith("2002"))
					{
						found = true;
					}
				}
			}	
			
			if (found == true)
				return IPAddress.Parse(adr);
			else 
				return null;
		}

		/// <summary>
		/// Sets the Teredo client state with netsh; the output is read only to drain the pipe and
		/// is discarded.
		/// </summary>
		public void KickStartTeredo()
		{
			Process netshProcess = new Process();
			netshProcess.StartInfo.CreateNoWindow = true;
			netshProcess.StartInfo.UseShellExecute = false;
			netshProcess.StartInfo.RedirectStandardOutput = true;
			netshProcess.StartInfo.FileName = "netsh";
			netshProcess.StartInfo.Arguments = "interface ipv6 set teredo client";
			netshProcess.Start();
			string output = netshProcess.StandardOutput.ReadToEnd();
			netshProcess.WaitForExit();
		}

		/// <summary>
		/// Returns netsh's Teredo status text as is, without parsing.
		/// </summary>
		public string GetTeredoParameters()
		{
			Process netshProcess = new Process();
			netshProcess.StartInfo.CreateNoWindow = true;
			netshProcess.StartInfo.UseShellExecute = false;
			netshProcess.StartInfo.RedirectStandardOutput = true;
			netshProcess.StartInfo.FileName = "netsh";
			netshProcess.StartInfo.Arguments = "interface ipv6 show teredo";
			netshProcess.Start();
			string output = netshProcess.StandardOutput.ReadToEnd();
			netshProcess.WaitForExit();
			return output;
		}

		// check for MS Teredo connectivity, 2001 addr space
		public IPAddress GetTeredoAddress()
		{
			// netsh exists only on Windows; elsewhere there is no IPv6 address to report.
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
				return null;
			Process netshProcess = new Process();
			netshProcess.StartInfo.CreateNoWindow = true;
			netshProcess.StartInfo.UseShellExecute = false;
			netshProcess.StartInfo.RedirectStandardOutput = true;
			netshProcess.StartInfo.FileName = "netsh";
			netshProcess.StartInfo.Arguments = "interface ipv6 show address";
			netshProcess.Start();
			string output = netshProcess.StandardOutput.ReadToEnd();
			netshProcess.WaitForExit();
				
			string[] lines = output.Split(Environment.NewLine.ToCharArray());
			
			string adr = null;
			bool found = false;
			for( int i=0; i < lines.Length - 1 && !found; i++)
			{
				// look for public or other addresses
				if (lines[i].StartsWith("Public") || lines[i].StartsWith("Other"))
				{
					char[] delims = {' '};
					string[] words = lines[i].Split(delims);
					adr = words[words.Length-1];
					// ensure the address we are getting is 2001:0::/32 - Teredo addrs
					if (IsTeredo(adr))
					{
						found = true;
					}
				}
			}	
			
			if (found == true)
				return IPAddress.Parse(adr);
			else 
				return null;
		}

		/// <summary>
		/// TryParse keeps a malformed word from throwing; IsIPv6Teredo tests for the 2001:0::/32
		/// prefix.
		/// </summary>
		private static bool IsTeredo(string adr)
		{
			IPAddress address;
			return IPAddress.TryParse(adr, out address) && address.IsIPv6Teredo;
		}

		/// <summary>
		/// Runs "ipv6 install" and reports success only when its standard output contains
		/// "Succeeded"; any other output, including none, gives false.
		/// </summary>
		public bool InstallIPv6()
		{
			Process ipv6Process = new Process();
			ipv6Process.StartInfo.CreateNoWindow = true;
			ipv6Process.StartInfo.UseShellExecute = false;
			ipv6Process.StartInfo.RedirectStandardOutput = true;
			ipv6Process.StartInfo.FileName = "ipv6";
			ipv6Process.StartInfo.Arguments = "install";
			ipv6Process.Start();
			string output = ipv6Process.StandardOutput.ReadToEnd();
			ipv6Process.WaitForExit();
			if (output.IndexOf("Succeeded") > -1)
				return true;
			else 
				return false;
		}

		/// <summary>
		/// Sets the Teredo client to a named server with the extra argument 30, then blocks the
		/// calling thread for 10 000 ms before returning.
		/// </summary>
		private void InstallTeredo()
		{
			Process netshProcess = new Process();
			// bring up Teredo
			netshProcess.StartInfo.CreateNoWindow = true;
			netshProcess.StartInfo.UseShellExecute = false;
			netshProcess.StartInfo.RedirectStandardOutput = true;
			netshProcess.StartInfo.FileName = "netsh";
			netshProcess.StartInfo.Arguments = "interface ipv6 set teredo client teredo.ipv6.microsoft.com 30";
			netshProcess.Start();
			string output = netshProcess.StandardOutput.ReadToEnd();
			netshProcess.WaitForExit();
			
			Thread.Sleep(10000);
		}
	}
}
