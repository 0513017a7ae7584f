using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using log4net;
using Pelbeza.Configuration;

namespace Cyvidex
{
    /// <summary>
    /// Settings kept as one XML file in the user folder's SettingsStore: each public read/write
    /// property of the derived class is an element of that name.
    /// </summary>
    public abstract class SettingsStore
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string Folder
        {
            get { return Path.Combine(AppConfig.GetConfig.CurrentUserAppDataDir, "SettingsStore"); }
        }

        /// <summary>
        /// Sets every property to its default, then to the file's value where the file has one. A
        /// missing or unreadable file leaves the defaults.
        /// </summary>
        protected void Read(string name)
        {
            object defaults = Activator.CreateInstance(GetType());
            foreach (PropertyInfo p in Properties())
            {
                p.SetValue(this, p.GetValue(defaults, null), null);
            }
            string path = FilePath(name);
            if (!File.Exists(path))
            {
                return;
            }
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(path);
                ReadElements(doc.DocumentElement);
            }
            catch (Exception e)
            {
                log.Warn("Settings " + path + " could not be read", e);
            }
        }

        protected void Write(string name)
        {
            string path = FilePath(name);
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement(GetType().Name);
                doc.AppendChild(root);
                WriteElements(root);
                Directory.CreateDirectory(Folder);
                doc.Save(path);
            }
            catch (Exception e)
            {
                log.Warn("Settings " + path + " could not be written", e);
            }
        }

        protected virtual void ReadElements(XmlElement root)
        {
            foreach (PropertyInfo p in Properties())
            {
                XmlElement element = root[p.Name];
                if (element != null)
                {
                    p.SetValue(this, Convert.ChangeType(element.InnerText, p.PropertyType, CultureInfo.InvariantCulture), null);
                }
            }
        }

        protected virtual void WriteElements(XmlElement root)
        {
            foreach (PropertyInfo p in Properties())
            {
                root.AppendChild(root.OwnerDocument.CreateElement(p.Name)).InnerText =
                    Convert.ToString(p.GetValue(this, null), CultureInfo.InvariantCulture);
            }
        }

        private static string FilePath(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return Path.Combine(Folder, name + ".xml");
        }

        private PropertyInfo[] Properties()
        {
            return Array.FindAll(GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance),
                delegate(PropertyInfo p) { return p.CanRead && p.CanWrite; });
        }
    }
}
