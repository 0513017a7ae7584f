/*
 * Yields message URIs one at a time. Initialise stores the base URI. A Next call given that base
 * asks the server for the latest message; a Next call given any other URI increments its trailing
 * number. Any failure is logged and the base URI is returned, so the following Next call starts
 * again from the latest-message lookup.
 */
using System;
using System.Text.RegularExpressions;
using System.Net;
using System.Reflection;

using log4net;

using Pelbeza.Services.ChannelManager.Interfaces;

namespace Pelbeza.Services.ChannelManager.MessageFindingStrategies
{
	public class FilenameIncrementMessageFindingStrategy : IMessageFindingStrategy
	{
		private static readonly ILog log = LogManager.GetLogger( MethodInfo.GetCurrentMethod().DeclaringType );

		string baseUri;

		public void Initialise( string baseUri )
		{
			this.baseUri = baseUri;
		}

		public string Next( string lastUriThatWasOk )
		{
			if( lastUriThatWasOk == baseUri )
				return FindLatestUri();
			else
				return FindNextMessage( lastUriThatWasOk );
		}

		private string FindLatestUri( )
		{
			char[] splitchar = { '/' };
			string forwardlink =  baseUri + "/" + "latest";

			HttpWebRequest req = WebRequest.Create( forwardlink ) as HttpWebRequest;
			req.AllowAutoRedirect = false;

			try
			{
				string[] splitSCAT = baseUri.Split( splitchar );
				using ( HttpWebResponse resp = req.GetResponse() as HttpWebResponse )
				{
					return String.Format( "{0}//{1}{2}", splitSCAT[0], splitSCAT[2], resp.GetResponseHeader( "location" ) );
				}
			}
			catch( Exception exc )
			{
				log.Error( exc );
				return baseUri;
			}
		}

		private string FindNextMessage( string lastUriThatWasOk )
		{
			try
			{
				Regex regex = new Regex(@"(\d+)$");
				Match match = regex.Match( lastUriThatWasOk );
				int newUri = int.Parse( match.Value );
				return baseUri + (++newUri);
			}
			catch( Exception exc )
			{
				log.Error( exc );
				return baseUri;
			}			
		}
	}
}
