/*
 * Wraps a ControlMessage that carries notification headers and parses those headers once, at
 * construction, into typed fields that the read-only properties expose. A message either comes
 * from an XML file, whose name must be its GUID id, or from a live ControlMessage, which gets a
 * fresh id and an arrival-time header before parsing. Save writes only the wrapped message, so
 * reloading it through the file constructor parses the same headers again. Changes made later
 * through the DueTime, MessageEvent and Shown setters stay in the fields and are not written to
 * the headers, so Save does not keep them.
 */
using System;

using Pelbeza.Services.ChannelManager;
using Pelbeza.Sys.Net;
using System.Xml;
using System.IO;

namespace Pelbeza.Services.Notification
{
	/// <summary>
	/// Used for communicating notifications from the NotificationCentre server side with the client
	/// </summary>
	public class NotificationMessage
	{
		#region Types
		public enum eType { TEXT, FILE, STREAM, SCRIPT, UPDATE, UNKNOWN};
		public enum eDisplayMethod { POPUP, BALLOON, UNKNOWN};
		#endregion
		#region Member Variables
		/// <summary>
		/// The id is not a header: it comes from the file name or from Guid.NewGuid, depending on
		/// the constructor.
		/// </summary>
		protected Guid m_Id;
		protected ControlMessage m_Message;

		//Our Parsed Flags
		protected eType m_Type = eType.UNKNOWN;
		protected DateTime m_DueTime;
		protected string m_Url;
		protected string m_Title;
		protected string m_Channel;
		protected string m_LocalFileName;
		protected string m_MessageEvent;
		protected TimeSpan m_EventDelay = TimeSpan.Zero;
		protected bool m_Shown = false;
		protected eDisplayMethod m_DisplayMethod = eDisplayMethod.UNKNOWN;
		/// <summary>
		/// int.MaxValue is kept when the message has no notification_displayduration header.
		/// </summary>
		protected int m_DisplayDuration = int.MaxValue;
		protected bool m_SelfDestruct = false;
		/// <summary>
		/// Stays at DateTime.MinValue unless a notification_arrivaltime header is parsed.
		/// </summary>
		protected DateTime m_ArrivalTime = DateTime.MinValue;
		protected string m_UpdateVersion = string.Empty;
		protected string m_UpdateMD5 = string.Empty;
		protected bool m_UpdateCritical = false;
		#endregion

		#region Properties
		public Guid Id
		{
			get{ return m_Id; }
		}

		public string Body
		{
			// Read straight from the wrapped message rather than from a parsed copy.
			get{ return m_Message.Body; }
		}

		public NotificationMessage.eType Type
		{
			get{ return m_Type; }
		}

		public DateTime DueTime
		{
			get{ return m_DueTime; }
			// Setting this changes only the field; the notification_time header and anything Save
			// writes stay as they were.
			set{ m_DueTime = value; }
		}

		public TimeSpan EventDelay
		{
			get{ return m_EventDelay; }
		}

		public string Url
		{
			get{ return m_Url; }
		}

		public string Title
		{
			get{ return m_Title; }
		}

		public string Channel
		{
			get{ return m_Channel; }
		}

		public string LocalFileName
		{
			get{ return m_LocalFileName; }
		}

		public string MessageEvent
		{
			set{ m_MessageEvent = value; }
			get{return m_MessageEvent;}
		}

		public bool Shown
		{
			get{ return m_Shown; }
			set{ m_Shown = value; }
		}

		public eDisplayMethod DisplayMethod
		{
			get{ return m_DisplayMethod; }
		}

		public int DisplayDuration
		{
			get{ return m_DisplayDuration; }
		}

		public bool SelfDestruct
		{
			get{ return m_SelfDestruct; }
		}

		public DateTime ArrivalTime
		{
			get{ return m_ArrivalTime; }
		}

		public string UpdateVersion
		{
			get{ return m_UpdateVersion; }
		}

		public string UpdateMD5
		{
			get{ return m_UpdateMD5; }
		}

		public bool UpdateCritical
		{
			get{ return m_UpdateCritical; }
		}
		#endregion

		public NotificationMessage( string FileName )
		{
			StreamReader sr = System.IO.File.OpenText( FileName );
			XmlTextReader r = new XmlTextReader(sr);
			// A null resolver stops the reader from resolving external resources such as DTDs
			// while it loads the file.
			r.XmlResolver = null;
			m_Message = new ControlMessage();
			m_Message.ReadXml(r);	
			// The file name must be a GUID string, because it becomes the message id; any other
			// name throws.
			m_Id = new Guid(Path.GetFileName(FileName));
			// Parsing must follow ReadXml, because the headers are empty until the XML has been
			// read.
			ParseMessage(m_Message);
			r.Close();
			sr.Close();
		}

		public NotificationMessage( ControlMessage Message )
		{
			// Each wrap gets a new id, so wrapping the same message twice gives two distinct
			// notifications.
			m_Id = Guid.NewGuid();
			m_Message = Message;

			// Add the arrival time of the notification..
			Message.AddHeader("notification_arrivaltime", NTPClockSingleton.Instance.Clock.UTC.ToString());
			// Parsing throws if the notification_type header is missing.
			ParseMessage(m_Message);
		}

		public void Save( string FileName )
		{
			// The id is not written into the XML; to reload with the same Id, save under Id's GUID
			// string as the file name.
			StreamWriter sw = new StreamWriter(FileName);
			XmlTextWriter w = new XmlTextWriter(sw);
			m_Message.WriteXml(w);	
			w.Close();
			sw.Close();
		}

		// Parses the different headers from the message into our variables
		protected void ParseMessage( ControlMessage Message )
		{
			string HeaderVal;

			// The type header is required, but a value outside the listed cases leaves the type as
			// UNKNOWN.
			if(!Message.ContainsHeader("notification_type"))
				throw new Exception("Notification Message Missing Notification Type");

			HeaderVal = Message.GetHeader("notification_type");
			switch(HeaderVal)
			{
					case "text":
					m_Type = eType.TEXT;
					break;

					case "file":
					m_Type = eType.FILE;
					break;

					case "stream":
					m_Type = eType.STREAM;
					break;

					// The match is case sensitive, and only "Script" with a capital S maps to
					// SCRIPT.
					case "Script":
					m_Type = eType.SCRIPT;
					break;

					case "update":
					m_Type = eType.UPDATE;
					break;
			}

			// Each optional header below is read only if present, so an absent string header
			// leaves its field null.
			if(Message.ContainsHeader("notification_time"))
			{
				HeaderVal = Message.GetHeader("notification_time");
				// DateTime.Parse uses the current culture and throws on text it cannot read, which
				// aborts construction.
				m_DueTime = DateTime.Parse(HeaderVal);
			}
			else
				m_DueTime = NTPClockSingleton.Instance.Clock.UTC;

			if(Message.ContainsHeader("notification_url"))
				m_Url = Message.GetHeader("notification_url");
			if(Message.ContainsHeader("notification_localfilename"))
				m_LocalFileName = Message.GetHeader("notification_localfilename");
			if(Message.ContainsHeader("notification_event"))
				m_MessageEvent = Message.GetHeader("notification_event");
			if(Message.ContainsHeader("notification_eventdelay"))
				m_EventDelay = TimeSpan.Parse(Message.GetHeader("notification_eventdelay"));
			if(Message.ContainsHeader("notification_title"))
				m_Title = Message.GetHeader("notification_title");
			if(Message.ContainsHeader("notification_displayduration"))
			{	
				try
				{
					m_DisplayDuration = int.Parse(Message.GetHeader("notification_displayduration"));
				}
				catch(Exception)
				{
					// A display duration that cannot be parsed falls back to 5000. With no header
					// at all it stays at int.MaxValue.
					m_DisplayDuration = 5000;
				}
			}
			if(Message.ContainsHeader("notification_channel"))
				m_Channel = Message.GetHeader("notification_channel");

			if(Message.ContainsHeader("notification_displaymethod"))
			{
				HeaderVal = Message.GetHeader("notification_displaymethod");
				switch(HeaderVal)
				{
					// The header value "notify" is what selects POPUP.
					case "notify":
						m_DisplayMethod = eDisplayMethod.POPUP;
					break;
					case "balloon":
						m_DisplayMethod = eDisplayMethod.BALLOON;
					break;
					// An unknown display method is stored as UNKNOWN rather than throwing.
					default:
						m_DisplayMethod = eDisplayMethod.UNKNOWN;
					break;
				}
			}
			if(Message.ContainsHeader("notification_selfdestruct"))
				m_SelfDestruct = bool.Parse(Message.GetHeader("notification_selfdestruct"));
			if(Message.ContainsHeader("notification_arrivaltime"))
				m_ArrivalTime = DateTime.Parse(Message.GetHeader("notification_arrivaltime"));
			if(Message.ContainsHeader("notification_update_version"))
				m_UpdateVersion = Message.GetHeader("notification_update_version");
			if(Message.ContainsHeader("notification_update_md5"))
				m_UpdateMD5 = Message.GetHeader("notification_update_md5");
			if(Message.ContainsHeader("notification_update_critical"))
				m_UpdateCritical = bool.Parse(Message.GetHeader("notification_update_critical"));
		}
	}
}
