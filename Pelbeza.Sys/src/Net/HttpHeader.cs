/*
 * Holds one parsed HTTP request head. The constructor takes the request line, then Parse is called
 * once for each following line to build a header table. Repeated header names are merged into one
 * comma-joined value. Callers read entries by name, by enumeration position, or through the
 * keep-alive check.
 */
using System;
using System.Collections;

namespace Pelbeza.Sys.Net
{

	public class HttpHeader
	{
		private string method;
		private string url;
		private string protocol;

		private Hashtable headers = new Hashtable();

		public HttpHeader(string firstLine)
		{
			// Splits on single spaces, so "GET /a HTTP/1.1" gives method GET, url /a and protocol
			// HTTP/1.1; any parts past the third are ignored.
			string[] parts = firstLine.Split(' ');
			if ( parts.Length < 3 )
				throw new Exception("Invalid http request");

			method = parts[0];
			url = parts[1];
			protocol = parts[2];
		}

		/// <summary>
		/// parse the string to seperate the attribute = value
		/// attribute & value are seperated by ':'
		/// </summary>
		/// <param name="strLine"></param>
		public void Parse(string strLine)
		{
			string[] keyValue = strLine.Split(':');
			if ( keyValue == null || keyValue.Length < 2 )
				return;

			// Rejoins everything after the first colon, so "Host: example.com:8080" keeps the
			// value "example.com:8080".
			if ( keyValue.Length > 2 )
			{
				for( int i = 2; i < keyValue.Length; i ++ )
					keyValue[1] = keyValue[1] + ":" + keyValue[i];
			}

			string attribute = keyValue[0].Trim();
			// Keys match case-sensitively, and a later "Accept: b" after "Accept: a" stores "a,b".
			if( headers.Contains(attribute) )
			{
				string oldValue = (string)headers[attribute];
				headers[attribute] = oldValue + "," + keyValue[1].Trim();
			}
			else
			{
				headers.Add(attribute, keyValue[1].Trim());
			}
		}

		public string Method
		{
			get
			{
				return method;
			}
		}

		public string UrlRequest
		{
			get
			{
				return url;
			}
		}

		public string Protocol
		{
			get
			{
				return protocol;
			}
		}

		public int Count
		{
			get
			{
				return headers.Count;
			}
		}

		public ICollection Keys
		{
			get
			{
				return headers.Keys;
			}
		}

		public ICollection Values
		{
			get
			{
				return headers.Values;
			}
		}

		public string GetHeaderValue(string headerKey)
		{
			return (string) headers[headerKey];
		}

		/// <summary>
		/// Determine if this connection is a keep-alive connection.
		/// </summary>
		public bool IsKeepAlive
		{
			get
			{
				string connection = (string)headers["Connection"];
				// Does a case-insensitive prefix test on the first ten characters, so "keep-alive"
				// matches; the table lookup itself needs the exact key "Connection".
				if(connection!=null && string.Compare(connection, 0, "Keep-Alive", 0, "Keep-Alive".Length, true) == 0)
					return true;
				else
					return false;
			}
		}

		public object GetKey(int index)
		{
			IEnumerator enumerator = headers.Keys.GetEnumerator();
			enumerator.Reset();
			// Makes index + 1 MoveNext calls, so index 0 lands on the first entry; the order is
			// the Hashtable's own enumeration order.
			while ( index-- >= 0 )
				enumerator.MoveNext();
			return enumerator.Current;
		}

		public object GetValue(object key)
		{
			return headers[key];
		}

		public object GetValue(int index)
		{
			IEnumerator enumerator = headers.Values.GetEnumerator();
			enumerator.Reset();
			while ( index-- >= 0 )
				enumerator.MoveNext();
			return enumerator.Current;
		}
	}
}
