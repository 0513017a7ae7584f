/*
 * Turns a list of header attribute entries into XML text and back. ToString writes a
 * headerAttribute root with one attr element per entry, holding its name, stream index, numeric
 * type and Base64 data. FromString parses the text with XmlDocument and builds a new
 * AsfHeaderAttribute from every attr element it finds, in document order.
 */
using System;
using System.Collections;
using System.Text;
using System.Xml;

namespace MediaLib
{
	public class AsfHeaderAttribute
	{
		public ArrayList attrs = new ArrayList();
		
		public class AttributeInfo
		{
			public int streamIndex;
			public int attrType;
			public string attrName;
			public byte[] attrData;
		}

		public static string ToString(AsfHeaderAttribute headerAttribute)
		{
			StringBuilder strBuilder = new StringBuilder();
			strBuilder.Append("<headerAttribute>\r\n");

			foreach(AsfHeaderAttribute.AttributeInfo info in headerAttribute.attrs)
			{
				// A '/' in the name becomes '-' here, and FromString turns '-' back into '/'.
				strBuilder.Append("<attr name=\"" + info.attrName.Replace('/', '-'));
				strBuilder.Append("\" idx=\"" + info.streamIndex);
				strBuilder.Append("\" type=\"" + info.attrType);
				strBuilder.Append("\" data=\"" + Convert.ToBase64String(info.attrData) + "\" />\r\n");
			}

			strBuilder.Append("</headerAttribute>\r\n");

			return strBuilder.ToString();
		}

		public static AsfHeaderAttribute FromString(string strInfo)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			xmlDoc.LoadXml(strInfo);


			AsfHeaderAttribute headerAttribute = new AsfHeaderAttribute();
			XmlNodeList attrNodesList = xmlDoc.GetElementsByTagName("attr");

			foreach(XmlNode attrNode in attrNodesList)
			{
				AttributeInfo info = new AttributeInfo();

				info.attrName = attrNode.Attributes["name"].Value.Replace('-', '/');
				info.attrData = Convert.FromBase64String(attrNode.Attributes["data"].Value);
				info.attrType = int.Parse(attrNode.Attributes["type"].Value);
				// The idx and type attributes must hold integer text; int.Parse throws
				// FormatException otherwise.
				info.streamIndex = int.Parse(attrNode.Attributes["idx"].Value);

				headerAttribute.attrs.Add(info);
			}

			return headerAttribute;
		}
	}
}
