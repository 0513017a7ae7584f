using System.Reflection;
using log4net;
using Pelbeza.Services.ChannelManager;
using Pelbeza.Services.ChannelManager.Interfaces;

namespace Pelbeza.Handlers.Javascript
{
	/// <summary>
	/// Handles "javascript" messages: each line of the body, "function(args)", is called in the
	/// main window's page through JsExec, which the program sets.
	/// </summary>
	public class JavascriptContentTypeHandler : IContentTypeHandler
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private static JSExecDelegate jsExec;

		/// <summary>
		/// The main window's JsExec(fcnName, args).
		/// </summary>
		public static JSExecDelegate JsExec
		{
			get { return jsExec; }
			set { jsExec = value; }
		}

		public void HandleContent(ControlMessage message, ISyncProtocolClient client)
		{
			if (jsExec == null)
			{
				log.Warn("No window to run javascript in.");
				return;
			}
			foreach (string statement in message.Body.Split('\n'))
			{
				string line = statement.Trim().TrimEnd(';').Trim();
				if (line.Length == 0)
				{
					continue;
				}
				int open = line.IndexOf('(');
				if (open == -1 || !line.EndsWith(")"))
				{
					jsExec(line, "");
				}
				else
				{
					jsExec(line.Substring(0, open), line.Substring(open + 1, line.Length - open - 2));
				}
			}
		}
	}
}
