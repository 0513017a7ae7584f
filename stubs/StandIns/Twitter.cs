// Stand-in for Twitter's status update (POST /statuses/update.xml, Twitter.xml's updateUrl in the
// client): challenges a request without the Basic credentials of an account's <twitter> entry
// with 401, and logs the status of one that has them.
using System;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text;
using log4net;

namespace StandIns
{
	public class Twitter
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private Accounts accounts;

		public Twitter(Accounts accounts)
		{
			this.accounts = accounts;
		}

		public void Handle(HttpListenerContext context)
		{
			string body = WebServer.ReadBody(context);
			string[] credentials = { null, null };
			string authorization = context.Request.Headers["Authorization"];
			if (authorization != null && authorization.StartsWith("Basic "))
			{
				credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new char[] { ':' }, 2);
			}
			if (credentials.Length < 2 || accounts.Find("/twitter", credentials[0], credentials[1]) == null)
			{
				log.Info("Twitter: 401 for " + credentials[0]);
				context.Response.StatusCode = 401;
				context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Twitter API\"");
				return;
			}
			log.Info("Twitter: " + credentials[0] + " posts " + body);
			WebServer.SendText(context, "text/xml", "<status><text>" + SecurityElement.Escape(body) + "</text></status>");
		}
	}
}
