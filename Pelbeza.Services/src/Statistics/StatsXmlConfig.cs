using System;
using System.IO;
using System.Reflection;
using System.Xml;
using log4net;

using Pelbeza.Configuration;

namespace Pelbeza.Services.Statistics
{
	/// <summary>
	/// The statistics settings, StatsConfig.xml (root statsModule) read and changed through
	/// AppConfig. Changes come as &lt;statsMessage&gt;&lt;item path="application/ui"&gt;...&lt;/item&gt;&lt;/statsMessage&gt;,
	/// the path relative to statsModule.
	/// </summary>
	public class StatsXmlConfig
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public const string ConfigRoot = "StatsConfig/statsModule/";

		public StatsXmlConfig()
		{
		}

		/// <summary>
		/// The version of the settings in use: the user folder's copy, "0.0" when there is none.
		/// </summary>
		public static string Version
		{
			get
			{
				string path = Path.Combine(AppConfig.GetConfig.CurrentUserAppDataDir, AppConfig.developerMode ? "StatsConfig.developer.xml" : "StatsConfig.xml");
				if (File.Exists(path))
				{
					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					doc.Load(path);
					XmlNode node = doc.SelectSingleNode("/statsModule/version");
					if (node != null)
						return node.InnerText.Trim();
				}
				return "0.0";
			}
		}

		/// <summary>
		/// A module's setting, e.g. ("/application/ui", "filter"); defaultValue when not set.
		/// </summary>
		public string ReadModuleValue(string moduleName, string key, string defaultValue)
		{
			return AppConfig.GetConfig.ReadString(ConfigRoot + moduleName.TrimStart('/') + "/" + key, defaultValue);
		}

		/// <summary>
		/// Each child element of an item is added under the item's path.
		/// </summary>
		public void AddConfigValue(string xml)
		{
			foreach (XmlNode item in Items(xml))
			{
				foreach (XmlNode node in item.ChildNodes)
				{
					if (node.NodeType == XmlNodeType.Element)
						AppConfig.GetConfig.InsertXMLNode(ItemPath(item), node);
				}
			}
		}

		/// <summary>
		/// The node at each item's path is removed.
		/// </summary>
		public void RemoveConfigValue(string xml)
		{
			foreach (XmlNode item in Items(xml))
				AppConfig.GetConfig.RemoveXMLNode(ItemPath(item));
		}

		/// <summary>
		/// The node at each item's path gets the item's content.
		/// </summary>
		public void UpdateConfigValue(string xml)
		{
			foreach (XmlNode item in Items(xml))
				AppConfig.GetConfig.WriteValue(ItemPath(item), item.InnerXml);
		}

		private static XmlNodeList Items(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(xml);
			return doc.SelectNodes("/statsMessage/item[@path]");
		}

		private static string ItemPath(XmlNode item)
		{
			string path = (ConfigRoot + item.Attributes["path"].Value.Trim('/')).TrimEnd('/');
			log.DebugFormat("Changing stats setting {0}", path);
			return path;
		}
	}
}
