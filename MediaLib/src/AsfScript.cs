/*
 * Turns a list of script commands into XML text and back. ToString writes a scriptInfo root with
 * one script element per entry, holding its type, command and time. FromString rebuilds a new
 * AsfScript from every script element in the parsed text, in document order.
 */
using System.Collections;
using System.Security;
using System.Text;
using System.Xml;


namespace MediaLib
{
	public class AsfScript
	{
		public ArrayList scripts = new ArrayList();

		public class ScriptInfo
		{
			public string scriptType;
			public string scriptCmd;
			public long scriptTime;
		}

		public static string ToString(AsfScript asfScript)
		{
			StringBuilder strBuilder = new StringBuilder();
			strBuilder.Append("<scriptInfo>\r\n");

			foreach(AsfScript.ScriptInfo info in asfScript.scripts)
			{
				// Text is escaped so that the type and command can be read back by FromString.
				strBuilder.Append("<script type=\"" + SecurityElement.Escape(info.scriptType));
				strBuilder.Append("\" cmd=\"" + SecurityElement.Escape(info.scriptCmd));
				// The time is written as a plain decimal long and read back with long.Parse, so a
				// value such as 50000000 round-trips unchanged.
				strBuilder.Append("\" time=\"" + info.scriptTime + "\" />\r\n");
			}

			strBuilder.Append("</scriptInfo>\r\n");

			return strBuilder.ToString();
		}

		public static AsfScript FromString(string strInfo)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			xmlDoc.LoadXml(strInfo);

			AsfScript asfScript = new AsfScript();
			XmlNodeList scriptNodesList = xmlDoc.GetElementsByTagName("script");

			foreach(XmlNode scriptNode in scriptNodesList)
			{
				ScriptInfo info = new ScriptInfo();

				// XmlDocument decodes the entities that SecurityElement.Escape produced, so cmd
				// and type come back as the original text.
				info.scriptCmd = scriptNode.Attributes["cmd"].Value;
				info.scriptType = scriptNode.Attributes["type"].Value;
				info.scriptTime = long.Parse(scriptNode.Attributes["time"].Value);

				asfScript.scripts.Add(info);
			}

			return asfScript;
		}
	}
}
