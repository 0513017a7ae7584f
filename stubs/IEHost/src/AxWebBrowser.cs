// Stand-in for the Internet Explorer ActiveX control (the AxSHDocVw and SHDocVw interop
// assemblies) as IEForm hosts it. There is no browser engine: Navigate loads nothing, counts the
// page as complete at once and raises DocumentComplete before it returns; Document is always the
// same stand-in document (mshtml.HTMLDocumentClass), which plays the page's part.
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using log4net;

namespace SHDocVw
{
	public enum tagREADYSTATE
	{
		READYSTATE_UNINITIALIZED = 0,
		READYSTATE_COMPLETE = 4
	}
}

namespace AxSHDocVw
{
	public class DWebBrowserEvents2_DocumentCompleteEvent
	{
	}

	public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler(object sender, DWebBrowserEvents2_DocumentCompleteEvent e);

	public class AxWebBrowser : Control, ISupportInitialize
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private mshtml.HTMLDocumentClass document = new mshtml.HTMLDocumentClass();
		private string locationURL = string.Empty;
		private SHDocVw.tagREADYSTATE readyState = SHDocVw.tagREADYSTATE.READYSTATE_UNINITIALIZED;

		public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;

		public bool Silent { get; set; }

		public bool RegisterAsDropTarget { get; set; }

		public object Document
		{
			get { return document; }
		}

		public string LocationURL
		{
			get { return locationURL; }
		}

		public SHDocVw.tagREADYSTATE ReadyState
		{
			get { return readyState; }
		}

		public void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
		{
			log.Info("Navigate " + URL);
			locationURL = URL;
			readyState = SHDocVw.tagREADYSTATE.READYSTATE_COMPLETE;
			if (DocumentComplete != null)
			{
				DocumentComplete(this, new DWebBrowserEvents2_DocumentCompleteEvent());
			}
		}

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}
	}
}
