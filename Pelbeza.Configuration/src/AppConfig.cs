/*
 * Reads and writes settings kept in XML files found under two base folders. One is the current
 * user's local application data folder, named after the entry assembly, and the other is the
 * folder that holds that assembly. A single shared instance resolves a slash-separated path by
 * walking folders until it reaches a matching ".xml" file, then runs the rest of the path as an
 * XPath query inside that file. Each loaded document is cached by file name for the life of the
 * process. Reads try the user file first and fall back to the installed one. Typed helpers parse
 * the returned text, and writes change the cached document and save it back to its own file.
 */
using System.Text;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.Globalization;

using log4net;

namespace Pelbeza.Configuration
{
	/// <summary>
	/// 基于XML格式的配置文件访问器
	/// </summary>
	public class AppConfig
	{
        /// <summary>
        /// One logger shared by every instance; the typed readers with defaults use it to record
        /// parse failures, and node lookup uses it to record query failures.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region GetConfig

		/// <summary>
		/// A public static switch. When true, every lookup looks for "&lt;name&gt;.developer.xml"
		/// instead of "&lt;name&gt;.xml". The cache is keyed by the full file name, so files loaded
		/// in each mode are held separately. Only files resolved after the switch changes are
		/// affected.
		/// </summary>
		public static bool developerMode = false;

		/// <summary>
		/// Created on the first read of GetConfig and kept for the rest of the process.
		/// </summary>
		private static AppConfig instance = null;
		
		/// <summary>
		/// Guards only the creation of the instance. The read, write and cache methods below take
		/// no lock.
		/// </summary>
		private static readonly object padlock = new object();

		/// <summary>
		/// 获取应用程序配置实例
		/// </summary>
		public static AppConfig GetConfig { 
		    // Taking the lock before the null check means two threads reading at the same time
		    // still end up with one instance, built from the entry assembly.
		    get { 
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new AppConfig(Assembly.GetEntryAssembly());
                    }
                    return instance;
                }
		    }
		}

        #endregion

        #region constructor

        /// <summary>
        /// Builds the instance and computes the two folders that every lookup walks.
        /// Assembly.GetEntryAssembly() can return null, for example when the process was started
        /// from unmanaged code. In that case the calling assembly is used for both the install
        /// folder and the folder name.
        /// </summary>
        private AppConfig(Assembly excutingAssembly)
        {
            // Guard the null value
            if (null == excutingAssembly)
            {
                // Try to get the calling assembly instead
                excutingAssembly = Assembly.GetCallingAssembly();
            }

            // Maps each loaded file's full path to its XmlDocument. Entries are added and never
            // removed, so later edits made on disk by another process are not re-read.
            this.storages = new Hashtable ();

            // Get paths for the excutingAssembly, and we will use these paths to find configuration XMLs
            this.exeDir = Path.GetDirectoryName(excutingAssembly.Location);

            // The assembly's simple name, which becomes the sub-folder name under both application
            // data roots.
            string subDirName = excutingAssembly.GetName().Name;
            // The user-level root searched by ReadValue, the read overloads for UserConfig and the
            // write methods.
            this.homeDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), subDirName);
            // Computed and stored here, but no lookup in this class walks it.
            this.allUsersAppDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), subDirName);
            // The same path as homeDir, since both are built from LocalApplicationData plus the
            // assembly name. This field is the value that CurrentUserAppDataDir exposes.
            this.currentUserAppDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), subDirName);
        }

        #endregion

        /// <summary>
        /// 保存其他类型配置（安装路径之外的）文件的路径
        /// </summary>
        public string CurrentUserAppDataDir
		{
			// Returns the folder computed in the constructor. The folder is not checked for
			// existence or created here.
			get
			{
				return currentUserAppDataDir;
			}
		}

        /// <summary>
        /// 获取路径值
        /// </summary>
        /// <param name="path">路径，示例："/welrolia/evritor[@name='demo']/inheritSkin"</param>
        /// <returns>路径对应的值</returns>
        public object ReadValue(string path) {
            // 用户级配置优先
            object val = ReadValue(ConfigBasePath.UserConfig, path);
            // Falls back only on null, which means no user file was reached or the query matched
            // nothing. A matching but empty element returns "" and still overrides the installed
            // value.
            if (val == null)
                return ReadValue(ConfigBasePath.MainConfig, path);
            return val;
        }

        /// <summary>
        /// Replaces the inner markup of the first matching node and saves the file that node came
        /// from. If the node exists in the user file, that file is changed; otherwise the installed
        /// file is. No new file or node is created when the path matches nothing.
        /// </summary>
        public void WriteValue(string path, string value) {
            XmlDocument xml = null;
            XmlNodeList nodes = null;

            // The user file is tried first and the installed file when the user lookup
            // returned null or an empty list.
            nodes = GetNodes(homeDir, path.TrimStart('/'), out xml);
            // GetNodes sets xml to null whenever it returns null, so the second call fully
            // replaces the result of the first.
            if (null == nodes || nodes.Count == 0) {
                nodes = GetNodes(exeDir, path.TrimStart('/'), out xml);
            }
            if (nodes != null && nodes.Count > 0 && xml != null) {
                // InnerXml parses value as markup. "a<b" makes XmlDocument throw an XmlException,
                // and "<x/>" becomes a child element rather than text.
                nodes[0].InnerXml = value;
                // BaseURI is the file URI recorded when the document was loaded from its path, so
                // LocalPath turns it back into that same path. The cached document was changed in
                // place, so later reads see the new value without reloading.
                xml.Save(new Uri(xml.BaseURI).LocalPath);
            }
        }

        /// <summary>
        /// Sets an attribute on the first node matching path, choosing the file the same way
        /// WriteValue does. The attribute is created if missing and overwritten if present, and
        /// then that one file is saved.
        /// </summary>
        public void WriteAttributeValue(string path, string attribute, string value) {
            XmlDocument xml = null;
            XmlNodeList nodes = null;

            nodes = GetNodes(homeDir, path.TrimStart('/'), out xml);
            if (null == nodes || nodes.Count == 0) {
                nodes = GetNodes(exeDir, path.TrimStart('/'), out xml);
            }
            if (nodes != null && nodes.Count > 0 && xml != null) {
                XmlAttribute a = nodes[0].Attributes[attribute];
                if (null == a)
                {
                    // The attribute must be created by the owning document before it can be
                    // appended to one of its nodes.
                    a = xml.CreateAttribute(attribute);
                    a.Value = value;
                    nodes[0].Attributes.Append(a);
                }
                else
                {
                    nodes[0].Attributes[attribute].Value = value;
                }
                xml.Save(new Uri(xml.BaseURI).LocalPath);
            }
        }

        /// <summary>
        /// 获取特定类型的配置中的路径值
        /// </summary>
        /// <param name="basePath">指定配置类型</param>
        /// <param name="path">配置项路径</param>
        public object ReadValue(ConfigBasePath basePath, string path)
        {
            if (basePath == ConfigBasePath.UserConfig)
            {
                // The leading slash is removed because GetNodes splits on '/' and would otherwise
                // start with an empty segment.
                return GetInnerXml(homeDir, path.TrimStart('/'));
            }
            else if (basePath == ConfigBasePath.MainConfig)
            {
                return GetInnerXml(exeDir, path.TrimStart('/'));
            }
            return null;
        }

        /// <summary>
        /// 获取bool类型的路径值
        /// </summary>
        /// <param name="path">路径，示例："/welrolia/evritor[@name='demo']/inheritSkin"</param>
        public bool ReadBoolean(string path, bool defaultValue)
        {
            object obj = ReadValue(path);
            if (obj == null)
                return defaultValue;
            
            // Example: " True\r\n" loses the '\n' to the second Trim and the '\r' and space to the
            // last one, leaving "True", which compares equal to "true" ignoring case.
            if (0 == String.Compare("true", (obj as string).Trim(new char[]{'\r'}).Trim(new char[]{'\n'}).Trim(), true))
                return true;
            if (0 == String.Compare("false", (obj as string).Trim(new char[]{'\r'}).Trim(new char[]{'\n'}).Trim(), true))
                return false;    
            return defaultValue;
        }

        /// <summary>
        /// 获取bool类型的路径值
        /// </summary>
        /// <param name="path">路径，示例："/welrolia/evritor[@name='demo']/inheritSkin"</param>
        public bool ReadBoolean(string path)
        {
            object obj = ReadValue(path);
            if (obj == null)
                throw new Exception("Path doesn't exist");
            if (0 == String.Compare("true", (obj as string).Trim(new char[] { '\r' }).Trim(new char[] { '\n' }).Trim(), true))
                return true;
            if (0 == String.Compare("false", (obj as string).Trim(new char[] { '\r' }).Trim(new char[] { '\n' }).Trim(), true))
                return false;    
            throw new Exception("Value is not in boolean type");
        }

        /// <summary>
        /// 获取Int32类型的路径值
        /// </summary>
        /// <param name="path">路径，示例："/welrolia/evritor[@name='demo']/edgeWidth"</param>
        public int ReadInt32(string path, int defaultValue)
        {
            object obj = ReadValue(path);
            if (obj == null)
                return defaultValue;
            int i = defaultValue;
            try
            {
                // GetInnerXml always returns a string, so the cast does not yield null here.
                // Surrounding whitespace is accepted by int.Parse.
                i = int.Parse(obj as string);
            }
            catch (Exception ex)
            {
                // 包括的异常: FormatException, ArgumentException, OverflowException
                log.Error(ex);
            }
            return i;
        }

        /// <summary>
        /// 获取Int32类型的路径值
        /// </summary>
        /// <param name="path">路径，示例："/welrolia/evritor[@name='demo']/edgeWidth"</param>
        public int ReadInt32(string path)
        {
            object obj = ReadValue(path);
            if (obj == null)
                throw new Exception("Path doesn't exist: " + path);
            return int.Parse(obj as string);
        }

        /// <summary>
        /// 获取Double类型的路径值
        /// </summary>
        /// <param name="path">路径，示例："/welrolia/evritor[@name='demo']/XXXX"</param>
        public double ReadDouble(string path, double defaultValue)
        {
            object obj = ReadValue(path);
            if (obj == null)
                return defaultValue;
            double d = defaultValue;
            try
            {
                // The value is parsed with the invariant culture; failures log and keep the default.
                d = double.Parse(obj as string, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                // 包括的异常: FormatException, ArgumentException, OverflowException
                log.Error(ex);
            }
            return d;
        }

        /// <summary>
        /// 获取Double类型的路径值
        /// </summary>
        /// <param name="path">路径，示例："/welrolia/evritor[@name='demo']/XXXX"</param>
        public double ReadDouble(string path)
        {
            object obj = ReadValue(path);
            if (obj == null)
                throw new Exception("Path doesn't exist: " + path);
            return double.Parse(obj as string, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 获取string类型的路径值
        /// </summary>
        /// <param name="path">路径，示例："/welrolia/evritor[@name='demo']/tail"</param>
        public string ReadString(string path, string defaultValue)
        {
            object obj = ReadValue(path);
            if (obj == null)
                return defaultValue;
            return obj as string;
        }

        /// <summary>
        /// 获取string类型的路径值
        /// </summary>
        /// <param name="path">路径，示例："/welrolia/evritor[@name='demo']/tail"</param>
        public string ReadString(string path)
        {
            object obj = ReadValue(path);
            return obj as string;
        }

        /// <summary>
        /// 获取特定类型的配置中的路径值(InnerXmlNodes)
        /// </summary>
        /// <param name="basePath">指定配置类型</param>
        /// <param name="path">配置项路径</param>
        public ArrayList ReadArrayList(ConfigBasePath basePath, string path) {
            XmlNodeList nodes = null;
            if (basePath == ConfigBasePath.UserConfig)
            {
                nodes = GetNodes(homeDir, path.TrimStart('/'));
            }
            else if (basePath == ConfigBasePath.MainConfig)
            {
                nodes = GetNodes(exeDir, path.TrimStart('/'));
            }

			// An empty match still gives an empty list, not null; the overload without a base
			// falls back to the installed file on either.
			if (nodes != null)
			{
                ArrayList array = new ArrayList();
                foreach (XmlNode node in nodes)
                {
                    array.Add(node.InnerXml);
                }
                return array;
			}

            // Null means no file was reached under the chosen folder, or an enum value other than
            // the two members was passed.
            return null;
		}

        /// <summary>
        /// 获取ArrayList类型的路径值
        /// </summary>
        /// <param name="path">路径，示例："/welrolia/evritor[@name='demo']"</param>
        public ArrayList ReadArrayList(string path)
        {
            // 用户级配置优先
            ArrayList array = ReadArrayList(ConfigBasePath.UserConfig, path);
            // Here an empty list also triggers the fallback, unlike ReadValue, which falls back
            // only on null.
            if (array == null || array.Count == 0)
                return ReadArrayList(ConfigBasePath.MainConfig, path);
            return array;
        }

        /// <summary>
        /// 获取attribute路径值
        /// </summary>
        /// <param name="path">
        /// 路径，示例："/welrolia/evritor"
        /// </param>
        /// <param name="attribute">
        /// 路径对应节点的属性节点名，示例："name"
        /// </param>
        /// <param name="basePath">配置类型(用户级/主级)</param>
        public object ReadAttributeValue(ConfigBasePath basePath, string path, string attribute)
        {
            XmlNodeList nodes = null;
            if (basePath == ConfigBasePath.UserConfig)
            {
                nodes = GetNodes(homeDir, path.TrimStart('/'));
            }
            else if (basePath == ConfigBasePath.MainConfig)
            {
                nodes = GetNodes(exeDir, path.TrimStart('/'));
            }

            if (nodes != null && nodes.Count > 0)
            {
                XmlAttribute a = nodes[0].Attributes[attribute];
                // The cast to object keeps both branches of the conditional the same type.
                return a == null ? null : (object)a.Value;
            }
            return null;
        }

        /// <summary>
        /// 获取attribute路径值
        /// </summary>
        /// <param name="path">
        /// 路径，示例："/welrolia/evritor"
        /// </param>
        /// <param name="attribute">
        /// 路径对应节点的属性节点名，示例："name"
        /// </param>
        public object ReadAttributeValue(string path, string attribute)
        {
            // 用户级配置优先
            object obj = ReadAttributeValue(ConfigBasePath.UserConfig, path, attribute);
            // A user file whose node lacks the attribute falls through to the installed file.
            if (obj == null)
                return ReadAttributeValue(ConfigBasePath.MainConfig, path, attribute);
            return obj;
        }

        /// <summary>
        /// 获取bool类型的路径值
        /// </summary>
        /// <param name="path">路径，示例："/welrolia/evritor"</param>
        /// <param name="attribute">属性节点名，示例：name</param>
        public bool ReadBooleanAttribute(string path, string attribute, bool defaultValue)
        {
            object obj = ReadAttributeValue(path, attribute);
            if (obj == null)
                return defaultValue;

            if (0 == String.Compare("true", (obj as string).Trim(new char[] { '\r' }).Trim(new char[] { '\n' }).Trim(), true))
                return true;
            if (0 == String.Compare("false", (obj as string).Trim(new char[] { '\r' }).Trim(new char[] { '\n' }).Trim(), true))
                return false;

            return defaultValue;
        }

        /// <summary>
        /// 获取bool类型的路径值
        /// </summary>
        /// <param name="path">路径，示例："/welrolia/evritor"</param>
        /// <param name="attribute">属性节点名，示例：name</param>
        public bool ReadBooleanAttribute(string path, string attribute)
        {
            object obj = ReadAttributeValue(path, attribute);
            if (obj == null)
                throw new Exception("Path doesn't exist");
            if (0 == String.Compare("true", (obj as string).Trim(new char[] { '\r' }).Trim(new char[] { '\n' }).Trim(), true))
                return true;
            if (0 == String.Compare("false", (obj as string).Trim(new char[] { '\r' }).Trim(new char[] { '\n' }).Trim(), true))
                return false;
            throw new Exception("Value is not in boolean type");
        }

        /// <summary>
        /// 获取Int32类型的路径值
        /// </summary>
        /// <param name="path">路径，示例："/welrolia/evritor"</param>
        /// <param name="attribute">属性节点名，示例："name"</param>
        public int ReadInt32Attribute(string path, string attribute, int defaultValue)
        {
            object obj = ReadAttributeValue(path, attribute);
            if (obj == null)
                return defaultValue;
            int i = defaultValue;
            try
            {
                i = int.Parse(obj as string);
            }
            catch (Exception ex)
            {
                // 包括的异常: FormatException, ArgumentException, OverflowException
                log.Error(ex);
            }
            return i;
        }

        /// <summary>
        /// 获取Int32类型的路径值
        /// </summary>
        /// <param name="path">路径，示例："/welrolia/evritor"</param>
        /// <param name="attribute">属性节点名，示例："name"</param>
        public int ReadInt32Attribute(string path, string attribute)
        {
            object obj = ReadAttributeValue(path, attribute);
            if (obj == null)
                throw new Exception("Path doesn't exist: " + path);
            return int.Parse(obj as string);
        }

        /// <summary>
        /// 获取Double类型的路径值
        /// </summary>
        /// <param name="path">路径，示例："/welrolia/evritor[@name='demo']/XXXX"</param>
        public double ReadDoubleAttribute(string path, string attribute, double defaultValue)
        {
            object obj = ReadAttributeValue(path, attribute);
            if (obj == null)
                return defaultValue;
            double d = defaultValue;
            try
            {
                d = double.Parse(obj as string, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                // 包括的异常: FormatException, ArgumentException, OverflowException
                log.Error(ex);
            }
            return d;
        }

        /// <summary>
        /// 获取Double类型的路径值
        /// </summary>
        /// <param name="path">路径，示例："/welrolia/evritor[@name='demo']/XXXX"</param>
        public double ReadDoubleAttribute(string path, string attribute)
        {
            object obj = ReadAttributeValue(path, attribute);
            if (obj == null)
                throw new Exception("Path doesn't exist: " + path);
            return double.Parse(obj as string, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 获取路径值
        /// </summary>
        /// <param name="path">路径，示例："/welrolia/evritor"</param>
        /// <param name="attribute">属性节点名，示例：name</param>
        public string ReadStringAttribute(string path, string attribute, string defaultValue)
        {
            object obj = ReadAttributeValue(path, attribute);
            if (obj == null)
                return defaultValue;
            return obj as string;
        }

        /// <summary>
        /// 获取路径值
        /// </summary>
        /// <param name="path">路径，示例："/welrolia/evritor"</param>
        /// <param name="attribute">属性节点名，示例：name</param>
        public string ReadStringAttribute(string path, string attribute)
        {
            return ReadAttributeValue(path, attribute) as string;
        }

        /// <summary>
        /// 在修改器使用过程中插入新XML配置节点
        /// </summary>
        /// <param name="path">节点路径(所在路径)</param>
        /// <param name="newNode">待插入节点</param>
        public void InsertXMLNode(string path, XmlNode newNode) {
            XmlDocument xml = null;
            XmlNodeList nodes = null;

            nodes = GetNodes(homeDir, path.TrimStart('/'), out xml);
            if (nodes == null || nodes.Count == 0) {
                nodes = GetNodes(exeDir, path.TrimStart('/'), out xml);
            }
            if (nodes != null && nodes.Count > 0 && xml != null) {
                // A node that belongs to another document cannot be appended directly, so a fresh
                // element is made in the target document. Only its name and inner markup are
                // copied, and any attributes on newNode itself are not carried over.
                XmlNode tempNode = xml.CreateElement(newNode.Name);
                (tempNode as XmlElement).InnerXml = newNode.InnerXml;

                nodes[0].AppendChild(tempNode);
                xml.Save(new Uri(xml.BaseURI).LocalPath);
            }
        }

        /// <summary>
        /// 在修改器使用过程中删除XML配置节点
        /// </summary>
        /// <param name="path">节点路径</param>
        public void RemoveXMLNode(string path) {
            XmlDocument xml = null;
            XmlNodeList nodes = null;

            nodes = GetNodes(homeDir, path.TrimStart('/'), out xml);
            if (nodes == null || nodes.Count == 0) {
                nodes = GetNodes(exeDir, path.TrimStart('/'), out xml);
            }
            if (nodes != null && nodes.Count > 0 && xml != null) {
                // A query can match the document's root element, whose parent is the document;
                // removing it leaves the file with no root.
                if (nodes[0].ParentNode != null) {
                    nodes[0].ParentNode.RemoveChild(nodes[0]);
                    xml.Save(new Uri(xml.BaseURI).LocalPath);
                }
            }
        }

        #region 私有函数
        /// <summary>
        /// 根据路径获取相应XML文件中的值
        /// </summary>
        /// <param name="basePath">配置类型(用户级/应用程序级)</param>
        /// <param name="path">路径</param>
        private object GetInnerXml(string basePath, string path)
        {
            // Only the first match is used; further matches are ignored.
            XmlNodeList nodes = GetNodes(basePath, path);
            if (nodes == null || nodes.Count <= 0)
                return null;

            return nodes[0].InnerXml;
        }

        /// <summary>
        /// 根据路径获取相应XML文件中的节点列表
        /// </summary>
        /// <param name="basePath">配置类型(用户级/应用程序级)</param>
        /// <param name="path">路径</param>
        private XmlNodeList GetNodes(string basePath, string path) {
            // For callers that need the nodes but not the document they came from.
            XmlDocument xml;
            return GetNodes(basePath, path, out xml);
        }

        /// <summary>
        /// 根据路径获取相应XML文件中的节点列表
        /// </summary>
        /// <param name="basePath">配置类型(用户级/应用程序级)</param>
        /// <param name="path">路径</param>
        private XmlNodeList GetNodes(string basePath, string path, out XmlDocument theXml)
        {
            // Resolves a slash path to nodes by walking folders under basePath. Each segment is
            // tried as "<dir>/<segment>.xml" with the platform's separator (or ".developer.xml" in
            // developer mode); the first file found ends the walk, and the rest of the path is
            // queried inside it. Example: "welrolia/evritor/tail" under /app tries /app/welrolia.xml,
            // then /app/welrolia/evritor.xml when /app/welrolia is a folder. Returns null when no
            // file is reached.
            XmlDocument xml = null;
            // Stays null when the walk ends without reaching a file. That null is what tells the
            // callers "not found", as opposed to an empty list, which means a file was read but
            // the query matched nothing.
            XmlNodeList nodes = null;
            // The path must already have its leading slash trimmed by the caller, or the first
            // segment is empty and the first file tried is "<basePath>/.xml".
            string[] splits = path.Split(new char[] { '/' });
            // sb grows into the file-system path being tried, one segment per pass.
            StringBuilder sb = new StringBuilder();
            // sb2 holds the path prefix already used up by folders, always written as "/seg"
            // pieces. Because the incoming path has no leading slash, "/welrolia" is exactly as
            // long as "welrolia/". Removing sb2.Length characters therefore strips those segments
            // and their trailing slash.
            StringBuilder sb2 = new StringBuilder();
            theXml = null;

            sb.Append(basePath);
            for (int i = 0; i < splits.Length; i++)
            {
                // Path.DirectorySeparatorChar gives '\' on Windows and '/' elsewhere, so the file
                // name matches the platform.
                sb.Append(Path.DirectorySeparatorChar + splits[i]);
                
                string fileName = sb.ToString() + (developerMode ? ".developer" : "") + ".xml";
                // A cached document ends the walk at once, without checking the disk again.
                xml = (XmlDocument)storages[fileName];
                if (xml != null)
                {
                    // 先从上一级目录找，再到本级目录找
                    try
                    {
                        // The first query is the remaining path with the file's own name kept as
                        // the root step. Example: at /app/welrolia/evritor.xml with sb2
                        // "/welrolia", the query is "evritor/tail".
                        nodes = xml.SelectNodes(path.Remove(0, sb2.Length));
                        // If nodes came back null, reading Count throws a NullReferenceException,
                        // and the catch below then does the same one-level-deeper retry.
                        if (nodes.Count == 0)
                        {
                            // Maybe nothing found
                            // Append the current dir and try again
                            sb2.Append(@"/" + splits[i]);

                            // The retry drops the file's own segment, treating the root element as
                            // the parent. Example: sb2 becomes "/welrolia/evritor" (17
                            // characters), so the query is "tail". When the segment is the last
                            // one in the path, Remove asks for more characters than remain and
                            // throws. The catch logs that, and the empty list from the first query
                            // is kept.
                            nodes = xml.SelectNodes(path.Remove(0, sb2.Length));
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex);

                        // 如果是 System.NullReferenceException 则测试能否继续
                        if (ex is System.NullReferenceException)
                        {
                            // Maybe nothing found
                            // Append the current dir and try again
                            try
                            {
                                sb2.Append(@"/" + splits[i]);
                                nodes = xml.SelectNodes(path.Remove(0, sb2.Length));
                            }
                            catch (Exception ex2)
                            {
                                // Maybe nothing found here.
                                log.Error(ex2);
                            }
                        }
                    }
                    // The first file reached is the only one searched, even if the query found
                    // nothing in it.
                    break;
                }

                if (File.Exists(fileName))
                {
                    // Haven't touch this file yet.
                    // Read them...
                    xml = new XmlDocument();
                    // Load throws on a malformed file, and that exception is not caught here; it
                    // reaches the public caller.
                    xml.Load(fileName);
                    // The document is cached before it is queried, so a file whose query fails is
                    // still served from memory next time.
                    storages.Add(fileName, xml);

                    try
                    {
                        // First, we try from upper tier
                        nodes = xml.SelectNodes(path.Remove(0, sb2.Length));
                        if (nodes.Count == 0)
                        {
                            // Maybe nothing found
                            // Append the current dir and try again
                            sb2.Append(@"/" + splits[i]);

                            nodes = xml.SelectNodes(path.Remove(0, sb2.Length));
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex);

                        // 如果是 System.NullReferenceException 则测试能否继续
                        if (ex is System.NullReferenceException)
                        {
                            // Maybe nothing found
                            // Append the current dir and try again
                            try
                            {
                                sb2.Append(@"/" + splits[i]);
                                nodes = xml.SelectNodes(path.Remove(0, sb2.Length));
                            }
                            catch (Exception ex2)
                            {
                                // Maybe nothing found here.
                                log.Error(ex2);
                            }
                        }
                    }
                    // Mirrors the cached branch: query, retry one level down, then stop.
                    break;
                }

                // A folder of the same name lets the walk go one level deeper. Its segment is
                // added to sb2 so it is stripped from the query in whatever file is found below.
                if (Directory.Exists(sb.ToString()))
                {
                    sb2.Append(@"/" + splits[i]);
                    continue;
                }

                // Neither a file nor a folder exists for this segment, so the path cannot resolve
                // and nodes stays null.
                break;
            }

            if (nodes != null)
            {
                // Callers that save need the document only when nodes exist.
                theXml = xml;
            }

            return nodes;
        }
        #endregion

        #region 属性定义
		/// <summary>
		/// 所有xml配置文件
		/// </summary>
        private Hashtable storages;

        /// <summary>
        /// 主级xml配置文件路径(当前程序)
        /// </summary>
        private string exeDir;
        /// <summary>
        /// 用户级配置文件路径(当前用户本地应用程序数据目录)
        /// </summary>
        private string homeDir;
        /// <summary>
        /// 所有用户应用程序数据文件路径(公用配置项存储路径)
        /// </summary>
        private string allUsersAppDataDir;
        /// <summary>
        /// 当前用户应用程序数据文件路径(用户配置项存储路径)
        /// </summary>
        private string currentUserAppDataDir;
        #endregion
    }

    /// <summary>
    /// Selects which root a single-source read uses. UserConfig maps to the per-user data folder
    /// and MainConfig to the folder of the entry assembly.
    /// </summary>
    public enum ConfigBasePath
    {
        /// <summary>
        /// 用户级配置
        /// </summary>
        UserConfig,
        /// <summary>
        /// 主级配置
        /// </summary>
        MainConfig,
    }
}
