/*
 * Turns a list of codec entries into a small XML text and back. ToString writes a codecInfo root
 * with one self-closing codec element per entry, carrying its name, description, numeric type and
 * Base64 data. FromString loads that text with XmlDocument and builds a new AsfCodecInfo with one
 * CodecInfo per codec element, in document order.
 */
using System;
using System.Collections;
using System.Text;
using System.Xml;

namespace MediaLib
{
	public class AsfCodecInfo
	{
		/// <summary>
		/// Holds CodecInfo objects; ToString casts each entry to CodecInfo, so an entry of any
		/// other type throws InvalidCastException there.
		/// </summary>
		public ArrayList codecs = new ArrayList();

		public class CodecInfo
		{
			public int codecType;
			public string codecName;
			public string codecDesc;
			public byte[] codecData;
		}

		public static string ToString(AsfCodecInfo codecInfo)
		{
			StringBuilder strBuilder = new StringBuilder();
			strBuilder.Append("<codecInfo>\r\n");

			foreach(AsfCodecInfo.CodecInfo info in codecInfo.codecs)
			{
				// A '/' in the name is written as '-' and FromString maps '-' back to '/', so
				// "a/b" is stored as "a-b" and read back as "a/b".
				strBuilder.Append("<codec name=\"" + System.Security.SecurityElement.Escape(info.codecName.Replace('/', '-')));
				// The name and description are escaped so that FromString can read them back.
				strBuilder.Append("\" description=\"" + System.Security.SecurityElement.Escape(info.codecDesc));
				strBuilder.Append("\" type=\"" + info.codecType);
				strBuilder.Append("\" data=\"" + Convert.ToBase64String(info.codecData) + "\" />\r\n");
			}

			strBuilder.Append("</codecInfo>\r\n");

			return strBuilder.ToString();
		}

		public static AsfCodecInfo FromString(string strInfo)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			xmlDoc.LoadXml(strInfo);

			AsfCodecInfo codecInfo = new AsfCodecInfo();
			// Matches codec elements at any depth, so the root element's name is never checked.
			XmlNodeList codecNodesList = xmlDoc.GetElementsByTagName("codec");

			foreach(XmlNode codecNode in codecNodesList)
			{
				CodecInfo info = new CodecInfo();

				// Attributes are looked up by name; a missing one makes the indexer return null,
				// and reading Value then throws NullReferenceException.
				info.codecName = codecNode.Attributes["name"].Value.Replace('-', '/');
				info.codecData = Convert.FromBase64String(codecNode.Attributes["data"].Value);
				info.codecType = int.Parse(codecNode.Attributes["type"].Value);
				info.codecDesc = codecNode.Attributes["description"].Value;

				codecInfo.codecs.Add(info);
			}

			return codecInfo;
		}
	}
}
