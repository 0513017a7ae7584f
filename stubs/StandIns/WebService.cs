// Stand-in for the product's web service (/ClientService.asmx; SOAP 1.1 document/literal in the
// namespace of Pelbeza.Services' ClientService proxy). LoginWithErrorHandling signs in the accounts of the
// accounts file (with the update an account offers) and refuses others with a message;
// AllowedChannels answers the channels and user streams of the account a node signed in with;
// GetMessages answers the control messages in the messages folder, one per file (the client's RSA
// check drops unsigned ones); the statistics events and SendSupportLog are written to the log.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using log4net;
using Pelbeza.Services.WebService;

namespace StandIns
{
	public class WebService
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";

		/// <summary>
		/// Seconds the client waits before its next GetMessages.
		/// </summary>
		public int MessagesTtl = 60;

		private Accounts accounts;
		private string messages;

		/// <summary>
		/// Node id -> the account element it signed in with.
		/// </summary>
		private Hashtable nodes = Hashtable.Synchronized(new Hashtable());

		public WebService(Accounts accounts, string messages)
		{
			this.accounts = accounts;
			this.messages = messages;
			Directory.CreateDirectory(messages);
		}

		public void Handle(HttpListenerContext context)
		{
			XmlDocument request = new XmlDocument();
			request.Load(context.Request.InputStream);
			XmlNamespaceManager ns = new XmlNamespaceManager(request.NameTable);
			ns.AddNamespace("soap", Soap);
			XmlElement call = (XmlElement)request.SelectSingleNode("/soap:Envelope/soap:Body/*", ns);
			XmlElement argument = (XmlElement)call.SelectSingleNode("*");
			object result;
			switch (call.LocalName)
			{
				case "LoginWithErrorHandling":
					result = Login(argument.InnerText);
					break;
				case "AllowedChannels":
					result = Allowed(argument.InnerText);
					break;
				case "GetMessages":
					result = Messages(argument.InnerText);
					break;
				case "SendSupportLog":
					XmlNode data = argument.SelectSingleNode("*[local-name()='log_data']");
					log.Info("Support log from " + argument.SelectSingleNode("*[local-name()='email']").InnerText + ": " +
						argument.SelectSingleNode("*[local-name()='message']").InnerText + " (" +
						(data == null ? 0 : Convert.FromBase64String(data.InnerText).Length) + " bytes)");
					result = null;
					break;
				default:
					if (!call.LocalName.StartsWith("Send") || !call.LocalName.EndsWith("Event"))
					{
						log.Warn("Unknown operation " + call.LocalName);
						context.Response.StatusCode = 500;
						return;
					}
					StringBuilder fields = new StringBuilder(call.LocalName + ":");
					foreach (XmlNode field in argument.ChildNodes)
					{
						fields.Append(" " + field.LocalName + "=" + field.InnerText);
					}
					log.Info(fields.ToString());
					result = true;
					break;
			}
			Reply(context, call.LocalName, result);
		}

		private LoginResponse Login(string login)
		{
			string[] fields = Encoding.UTF8.GetString(Convert.FromBase64String(login)).Split(' ');
			LoginResponse response = new LoginResponse();
			XmlElement account = fields.Length < 3 ? null : accounts.Find("", fields[0], fields[1]);
			if (account == null)
			{
				log.Info("Sign-in refused for " + fields[0]);
				response.message = "Unknown e-mail address or wrong password.";
				return response;
			}
			log.Info("Signed in: " + fields[0] + " on node " + fields[2]);
			nodes[fields[2]] = account;
			response.authenticated = true;
			response.message = "Signed in as " + fields[0] + ".";
			XmlElement update = (XmlElement)account.SelectSingleNode("update");
			if (update != null)
			{
				response.response_code = int.Parse(update.GetAttribute("code"));
				response.update_url = update.GetAttribute("url");
				response.update_md5 = update.GetAttribute("md5");
				response.update_version = update.GetAttribute("version");
				response.update_message = update.GetAttribute("message");
			}
			return response;
		}

		/// <summary>
		/// A node that has not signed in may watch nothing.
		/// </summary>
		private AllowedChannels Allowed(string nodeId)
		{
			AllowedChannels allowed = new AllowedChannels();
			XmlElement account = (XmlElement)nodes[nodeId];
			ArrayList streams = new ArrayList();
			allowed.channels = account == null ? String.Empty : account.GetAttribute("channels");
			if (account != null)
			{
				foreach (XmlElement e in account.SelectNodes("stream"))
				{
					ClientUserStream stream = new ClientUserStream();
					stream.id = int.Parse(e.GetAttribute("id"));
					stream.name = e.GetAttribute("name");
					stream.uri = e.GetAttribute("uri");
					stream.description = e.GetAttribute("description");
					stream.logo_url = e.GetAttribute("logo_url");
					streams.Add(stream);
				}
			}
			allowed.user_streams = (ClientUserStream[])streams.ToArray(typeof(ClientUserStream));
			log.Info("AllowedChannels for " + nodeId + ": " + allowed.channels + ", " + streams.Count + " user streams");
			return allowed;
		}

		private MessageResponse Messages(string nodeId)
		{
			MessageResponse response = new MessageResponse();
			string[] files = Directory.GetFiles(messages);
			Array.Sort(files);
			response.ttl = MessagesTtl;
			response.messages = new string[files.Length];
			for (int i = 0; i < files.Length; i++)
			{
				response.messages[i] = File.ReadAllText(files[i]);
			}
			log.Info("GetMessages for " + nodeId + ": " + files.Length + " messages");
			return response;
		}

		/// <summary>
		/// The SOAP envelope with &lt;opResponse&gt; holding &lt;opResult&gt; (none for null).
		/// </summary>
		private static void Reply(HttpListenerContext context, string operation, object result)
		{
			MemoryStream body = new MemoryStream();
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Encoding = new UTF8Encoding(false);
			using (XmlWriter writer = XmlWriter.Create(body, settings))
			{
				writer.WriteStartElement("soap", "Envelope", Soap);
				writer.WriteStartElement("soap", "Body", Soap);
				writer.WriteStartElement(operation + "Response", ClientService.Namespace);
				if (result is bool)
				{
					writer.WriteElementString(operation + "Result", ClientService.Namespace, (bool)result ? "true" : "false");
				}
				else if (result != null)
				{
					XmlRootAttribute root = new XmlRootAttribute(operation + "Result");
					root.Namespace = ClientService.Namespace;
					new XmlSerializer(result.GetType(), root).Serialize(writer, result);
				}
				writer.WriteEndDocument();
			}
			context.Response.ContentType = "text/xml; charset=utf-8";
			context.Response.ContentLength64 = body.Length;
			context.Response.OutputStream.Write(body.ToArray(), 0, (int)body.Length);
		}
	}
}
