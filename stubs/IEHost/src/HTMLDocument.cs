// Stand-in for the mshtml interop assembly: the document interfaces IEForm uses, and the one
// document that the stand-in browser (AxSHDocVw.AxWebBrowser) shows. There is no script engine:
// execScript logs each script the host runs on the page and does the page's part only where the
// host waits on the page (see RunScript).
using System;
using System.Collections;
using System.Reflection;
using log4net;
using MsHtmHstInterop;

namespace mshtml
{
	public interface IHTMLStyle
	{
		string overflow { get; set; }
	}

	public interface IHTMLElement
	{
		IHTMLStyle style { get; }
	}

	public interface IHTMLWindow2
	{
		object execScript(string code, string language);
	}

	public interface IHTMLDocument2
	{
		IHTMLElement body { get; }
		IHTMLWindow2 parentWindow { get; }
	}

	public class HTMLDocumentClass : IHTMLDocument2, ICustomDoc
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private HTMLBody bodyElement = new HTMLBody();
		private HTMLWindow window;
		private IDocHostUIHandler uiHandler = null;
		private Hashtable objects = new Hashtable();

		public HTMLDocumentClass()
		{
			window = new HTMLWindow(this);
		}

		public IHTMLElement body
		{
			get { return bodyElement; }
		}

		public IHTMLWindow2 parentWindow
		{
			get { return window; }
		}

		public void SetUIHandler(IDocHostUIHandler pUIHandler)
		{
			uiHandler = pUIHandler;
		}

		/// <summary>
		/// The page's part of a host call "form_function(args);" where the host waits on the page:
		/// registerCOMObject('name') keeps the object the host hands over (window.external's
		/// CurrentCOMObject), HideWindow (the host's close) hides the window through
		/// window.external, and once the player is told to play or that the stream failed, the
		/// registered Controller hears that the channel change is complete.
		/// </summary>
		private void RunScript(string code)
		{
			int underscore = code.IndexOf('_');
			int open = code.IndexOf('(');
			int close = code.LastIndexOf(')');
			if (underscore < 0 || open < underscore || close < open)
			{
				return;
			}
			string function = code.Substring(underscore + 1, open - underscore - 1);
			string args = code.Substring(open + 1, close - open - 1).Trim().Trim('\'');
			object external = null;
			if (uiHandler != null)
			{
				uiHandler.GetExternal(out external);
			}
			if (function == "registerCOMObject" && external != null)
			{
				objects[args] = external.GetType().GetProperty("CurrentCOMObject").GetValue(external, null);
			}
			else if (function == "HideWindow" && external != null)
			{
				external.GetType().GetMethod("HideWindow").Invoke(external, null);
			}
			else if ((function == "play" || function == "StreamFailed") && objects["Controller"] != null)
			{
				object controller = objects["Controller"];
				controller.GetType().GetMethod("SetHasChannelChangeCompleted").Invoke(controller, new object[] { true });
			}
		}

		private class HTMLBody : IHTMLElement, IHTMLStyle
		{
			public IHTMLStyle style
			{
				get { return this; }
			}

			public string overflow { get; set; }
		}

		private class HTMLWindow : IHTMLWindow2
		{
			private HTMLDocumentClass document;

			public HTMLWindow(HTMLDocumentClass document)
			{
				this.document = document;
			}

			public object execScript(string code, string language)
			{
				log.Info(code);
				document.RunScript(code);
				return null;
			}
		}
	}
}
