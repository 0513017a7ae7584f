/*
 * Represents one channel, filled from a storage row, from channel XML, or with defaults, and keeps
 * that channel's program guide. LoadPrograms must run first. It rebuilds a full program list and a
 * partial list of programs on air or starting within 24 hours, adding fillers for gaps.
 * HasCurrentProgramChanged, which reloads through the storage handle kept by LoadPrograms, moves
 * the current index that the Current/Next properties read. Logo and radio background files are
 * cached under the per-user app data folder, and every cache path built from ChannelId is first
 * checked with IsInsideFolder.
 */
using System;
using System.IO;
using System.Data;
using System.Net;
using System.Xml;
using System.Web;
using System.Collections.Generic;
using System.Globalization;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;

using log4net;

using Pelbeza.Configuration;
using Pelbeza.Sys;
using Pelbeza.Sys.Net;
using Pelbeza.Storage;
using Pelbeza.SplitStream.Interfaces;


namespace Cyvidex
{
	/// <summary>
	/// Maps the class to the Channel storage table with an index over epgUrl; each field tagged
	/// StorageMember below is one of its columns.
	/// </summary>
	[StorageIndex(true, "ProgramChannelIndex1", "epgUrl")]
	[Storage("Channel")]
    [ComVisible(true)]
	public class ProgramChannel : StorageItem, ITuneRequest
	{
		/// <summary>
		/// Fallback for Exponent when a storage row holds DBNull or when the channel is built by
		/// the parameterless constructor.
		/// </summary>
		public const double defaultExponentValue = 5d;

		/// <summary>
		/// Starts at 60 and is only changed through EPGPollInterval; nothing in this class reads
		/// it.
		/// </summary>
		private int epgPollInterval = 60;
		// Cache the logo image so we only pull it down once.
		private string cachedLogo = null;
		
		/// <summary>
		/// Exposes the storage handle last passed to LoadPrograms; it stays null until that call.
		/// </summary>
		public ISqlStorage Db
		{
			get { return db; }
		}

		public int EPGPollInterval
		{
			get { return this.epgPollInterval; }
			set { this.epgPollInterval = value; }
		}

		/// <summary>
		/// ChannelId also names the cached logo and radio background files and filters the Program
		/// query in LoadPrograms, so path checks rely on it.
		/// </summary>
		[StorageMember(1, "channelId", "CHAR(32)", false, true)]
		public string ChannelId;
		[StorageMember(2, "shortName", "VARCHAR(32)", false, false)]
		public string ShortName;
		[StorageMember(3, "longName", "VARCHAR(64)", true, false)]
		public string LongName;
		[StorageMember(4, "description", "VARCHAR(255)", true, false)]
		public string Description;
		[StorageMember(5, "language", "VARCHAR(32)", true, false)]
		public string Language;
		[StorageMember(6, "link", "VARCHAR(255)", true, false)]
		public string Link;
		[StorageMember(7, "linktext", "VARCHAR(255)", true, false)]
		public string LinkText;
		[StorageMember(8, "logo", "VARCHAR(255)", true, false)]
		public string Logo;
		[StorageMember(9, "provider", "VARCHAR(64)", true, false)]
		public string Provider;
		[StorageMember(10, "group", "VARCHAR(32)", true, false)]
		public string Group;
		[StorageMember(11, "quality", "VARCHAR(32)", true, false)]
		public string Quality;
		[StorageMember(12, "geoRestriction", "VARCHAR(64)", true, false)]
		public string GeoRestriction;
		[StorageMember(13, "serverUrl", "VARCHAR(64)", true, false)]
		public string serverUrl;
		[StorageMember(14, "eTag", "VARCHAR(128)", true, false)]
		public string ETag;
		[StorageMember(15, "videoThumbnail", "VARCHAR(64)", true, false)]
		public string VideoThumbnail;
		[StorageMember(16, "epgUrl", "VARCHAR(64)", false, false)]
		public string EpgUrl;
		/// <summary>
		/// Must parse as XML containing /mediaProfile/profile; ReadXml throws otherwise, and
		/// WriteXml emits it raw.
		/// </summary>
		[StorageMember(17, "mediaProfile", "VARCHAR(8192)", false, false)]
		public string MediaProfile;
		[StorageMember(18, "status", "VARCHAR(64)", false, false)]
		public string Status;										// "online", maintenance", "offline", ... or empty
		[StorageMember(19, "statusmsg", "VARCHAR(255)", false, false)]
		public string StatusMsg;
		[StorageMember(20, "treeBuilderUrl", "VARCHAR(128)", false, false)]
		public string TreeBuilderUrl;
		[StorageMember(21, "channelIdentUrl", "VARCHAR(128)", false, false)]
		public string ChannelIdentUrl;

		/// <summary>
		/// IsRadio, IsTV and IsFeed compare this string exactly and case-sensitively.
		/// </summary>
		[StorageMember(22, "channelType", "VARCHAR(32)", false, false)]
		public string ChannelType;		// "TV", "RADIO" or "FEED"
		[StorageMember(23, "enabled", "BIT", false, false)]
		public bool Enabled;

		[StorageMember(24, "radioBackgroundUrl", "VARCHAR(128)", false, false)]
		public string RadioBackgroundUrl;
		[StorageMember(25, "cdnUrl", "VARCHAR(128)", false, false)]
		public string CDNUrl;
        [StorageMember(26, "exponent", "REAL", false, false)]
		public double Exponent;
        [StorageMember(27, "poolServerUrl", "VARCHAR(128)", false, false)]
		public string PoolServerUrl;
        [StorageMember(28, "hasEpg", "BIT", false, false)]
        public bool HasEpg;
        /// <summary>
        /// Empty means not cached. CacheRadioBackgroundXAML fills it with either downloaded XAML
        /// text or an Image element that points at the cached picture.
        /// </summary>
        protected string radioBackgroundXAML = string.Empty;

		/// <summary>
		/// In demo mode this returns a fixed demo path. Otherwise, while the logo is not cached, it
		/// starts a download and returns the remote Logo for now. Once the download callback has
		/// run and the file is non-empty, it returns the "~LogoCache/" path.
		/// </summary>
		public string CachedLogo
		{
			get
			{
                Application app = Application.GetApplication();
                if (app.DemoMode)
                {
                    return "Demo/Logos/" + ChannelId + ".jpg";
                }
				else if (!this.IsLogoCached)
				{
					// Each read made while the logo is uncached starts another asynchronous
					// download.
					this.CacheLogo();
					return Logo;
				}
				else
					return this.cachedLogo;
			}
		}

		/// <summary>
		/// Cached means two things: LogoDownloadCompleted has set cachedLogo, and a non-empty file
		/// exists at the expected path inside LogoCache.
		/// </summary>
		public bool IsLogoCached
		{ 
			get 
			{
                if (this.cachedLogo == null)
                    return false;

				string path = AppConfig.GetConfig.CurrentUserAppDataDir;
				string logocachedir = Path.Combine(path, "LogoCache");
				string logofilepath = Path.Combine(logocachedir, this.ChannelId + ".jpg");
				// A ChannelId that resolves outside LogoCache is treated as not cached rather than
				// probed on disk.
				if (!IsInsideFolder(logocachedir, logofilepath))
					return false;
				if(!File.Exists(logofilepath))
					return false;
				else
				{
					try
					{
						// The file is opened only to read its length; a zero-length file, or one
						// that cannot be opened, counts as not cached.
						FileStream fs = File.OpenRead(logofilepath);
						long length = fs.Length;
						fs.Close();
						if (length == 0)
							return false;
					}
					catch
					{
						return false;
					}
					return true;
				}
			}
		}

		/// <summary>
		/// Ensures LogoCache exists, checks the target path, then starts a download and returns at
		/// once. The result becomes visible only when LogoDownloadCompleted sets cachedLogo.
		/// </summary>
		public void CacheLogo()
		{
			string path = AppConfig.GetConfig.CurrentUserAppDataDir;
			string logocachedir = Path.Combine(path, "LogoCache");
 
			if (!Directory.Exists(logocachedir))
			{
				try
				{
					Directory.CreateDirectory(logocachedir);
				}
				catch (Exception ex)
				{
					Application.GetApplication().Log.Debug("Failed creating logocache directory", ex);
					// Without the folder the download could not be written, so caching stops here
					// and the remote Logo keeps being served.
					return;
				}
			}

			// Pull the logo down asynchronously.
			string logofilepath = Path.Combine(logocachedir, this.ChannelId + ".jpg");
			// For example, a ChannelId of "../x" resolves to the parent folder and is refused
			// here.
			if (!IsInsideFolder(logocachedir, logofilepath))
			{
				Application.GetApplication().Log.Debug("Failed caching logo, invalid channel id " + this.ChannelId);
				return;
			}
				
			Uri logoUri = null;
			try
			{
				// An empty Logo, which is the constructor default, makes the Uri constructor
				// throw; the catch below logs it and no download starts.
				logoUri = new Uri(this.Logo);
				WebClient client = new WebClient();
				client.DownloadFileCompleted += new AsyncCompletedEventHandler(LogoDownloadCompleted);
                client.DownloadFileAsync(logoUri, logofilepath);
                
			}
			catch (Exception ex)
			{
				Application.GetApplication().Log.Debug("Failed caching logo " + (logoUri != null ? logoUri.ToString() : ""), ex);
			}				
		}

        // Called when channel logo has been cached
        private void LogoDownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            string path = AppConfig.GetConfig.CurrentUserAppDataDir;
            string logocachedir = Path.Combine(path, "LogoCache");
            string logofilepath = Path.Combine(logocachedir, this.ChannelId + ".jpg");
            // Records the web path used by CachedLogo; IsLogoCached still checks the file itself
            // before this path is handed out.
            cachedLogo = "~LogoCache/" + ChannelId + ".jpg";
        }

        /// <summary>
        /// The placeholder built by CreateNoAvailableProgram, which the Current/Next properties
        /// return when there is nothing to show.
        /// </summary>
        public ProgramItem BlankProgram
        {
            get { return this.noProgram; }
        }

		public bool IsRadio
		{
			get { return this.ChannelType == "RADIO"; }
		}

		public bool IsTV
		{
			get { return this.ChannelType == "TV"; }
		}

		public bool IsFeed
		{
			get { return this.ChannelType == "FEED"; }
		}

		/// <summary>
		/// Any non-empty string counts as cached, so a failed caching attempt leaves this false and
		/// RadioBackgroundXAML retries on the next read.
		/// </summary>
		public bool IsRadioBackgroundXAMLCached
		{
			get
			{
				if (string.IsNullOrEmpty(this.radioBackgroundXAML))
				{
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// In demo mode this reads &lt;ChannelId&gt;.xaml from the install folder. Otherwise it
		/// downloads RadioBackgroundUrl synchronously into RadioBackgroundCache as ChannelId plus
		/// the URL's extension. For ChannelId "abc" and a URL ending "bg.png", the file is abc.png
		/// and the XAML is an Image element with Source '~RadioBackgroundCache/abc.png'. It returns
		/// true only when radioBackgroundXAML was set.
		/// </summary>
		public bool CacheRadioBackgroundXAML()
		{
            bool bRet = false;

            Application app = Application.GetApplication();
            if (app.DemoMode)
            { // Get the file from the install directory.
                try
                {
                    // The install folder is taken as the folder holding the executing assembly.
                    string exePath = Assembly.GetExecutingAssembly().Location;
                    string baseDir = Directory.GetParent(exePath).FullName;
                    string demoDir = Path.Combine(baseDir, "Silverlight/Demo/RadioBackgrounds");
                    string path = Path.Combine(demoDir, this.ChannelId + ".xaml");
                    if (!IsInsideFolder(demoDir, path))
                    {
                        log.Debug("Invalid channel id for RadioBackground " + this.ChannelId);
                        return false;
                    }
                    this.radioBackgroundXAML = File.ReadAllText(path);
                    bRet = true;
                }
                catch (Exception ex)
                {
                    log.Debug(ex.Message, ex);
                    bRet = false;
                }
            }
            else
            {
                string path = AppConfig.GetConfig.CurrentUserAppDataDir;
                string radiobackgroundcachedir = Path.Combine(path, "RadioBackgroundCache");

                if (!Directory.Exists(radiobackgroundcachedir))
                {
                    try
                    {
                        Directory.CreateDirectory(radiobackgroundcachedir);
                    }
                    catch (Exception ex)
                    {
                        Application.GetApplication().Log.Debug("Failed creating RadioBackgroundCache directory", ex);
                        return false;
                    }

                }

                // The extension comes from the URL and is compared case-sensitively below, so
                // ".PNG" takes the false branch even though the file was downloaded.
                string radiobackgroundExtension = Path.GetExtension(this.RadioBackgroundUrl);
                string radiobackgroundfilepath = Path.Combine(radiobackgroundcachedir, this.ChannelId + radiobackgroundExtension);
                if (!IsInsideFolder(radiobackgroundcachedir, radiobackgroundfilepath))
                {
                    Application.GetApplication().Log.Debug("Failed caching RadioBackground, invalid channel id " + this.ChannelId);
                    return false;
                }

                WebClient client = new WebClient();
                Uri radiobackgroundUri = null;
                try
                {
                    radiobackgroundUri = new Uri(this.RadioBackgroundUrl);
                    // This blocks the calling thread; the constructors and ReadXml reach it for
                    // radio channels.
                    client.DownloadFile(radiobackgroundUri, radiobackgroundfilepath);
                }
                catch (Exception ex)
                {
                    Application.GetApplication().Log.Debug("Failed caching RadioBackground " + (radiobackgroundUri != null ? radiobackgroundUri.ToString() : ""), ex);
                    // On failure radioBackgroundXAML stays empty, so a later read of
                    // RadioBackgroundXAML tries the download again.
                    return false;
                }
                if (radiobackgroundExtension == ".xaml")
                {
                    this.radioBackgroundXAML = File.ReadAllText(radiobackgroundfilepath);
                    bRet = true;
                }
                else if (radiobackgroundExtension == ".png" || radiobackgroundExtension == ".jpg")
                {
                    string radiobackgroundwebpath = "~RadioBackgroundCache/" + this.ChannelId + radiobackgroundExtension;
                    // Picture backgrounds are wrapped in a XAML Image element pointing at the
                    // cached file, so callers always receive XAML.
                    this.radioBackgroundXAML = @"<Image Stretch='None' Source='" + radiobackgroundwebpath + "'></Image>";
                    bRet = true;
                }
                else
                    bRet = false;
            }
            return bRet;
		}

		/// <summary>
		/// Caches on first use; it returns an empty string if caching failed.
		/// </summary>
		public string RadioBackgroundXAML
		{
			get
			{
				if (!this.IsRadioBackgroundXAMLCached)
				{
					this.CacheRadioBackgroundXAML();
				}
				return this.radioBackgroundXAML;
			}
		}

		/// <summary>
		/// Sorts the full list in place with ProgramItem's comparer on every read and returns the
		/// list itself, not a copy.
		/// </summary>
		public List<ProgramItem> Programs
		{
			get
			{
				SortPrograms();
				return programItems;
			}
		}

		/// <summary>
		/// programItems holds every loaded program. partialProgramItems holds only the near-time
		/// window, with fillers, and is what the Current, Next and iterator members read.
		/// </summary>
		private List<ProgramItem> programItems = new List<ProgramItem>();
		private List<ProgramItem> partialProgramItems = new List<ProgramItem>();
		/// <summary>
		/// -1 means the iterator sits before the first item; StepIterator must be called before any
		/// item can be read.
		/// </summary>
		private int nIteratorIndex = -1;
		/// <summary>
		/// -1 means there is no current program. It is set only by HasCurrentProgramChanged and is
		/// an index into partialProgramItems.
		/// </summary>
		private int nCurrentProgramIndex = -1;

		/// <summary>
		/// Create a channel with the following default settings
		/// </summary>
		public ProgramChannel()
		{
			ChannelId = string.Empty;
			ShortName = string.Empty;
			LongName = string.Empty;
			Description = string.Empty;
			Language = string.Empty;
			Link = string.Empty;
			LinkText = string.Empty;
			Logo = string.Empty;
			Provider = string.Empty;
			Group = string.Empty;											// Can be used for sorting channels in a channel list
			Quality = string.Empty;				// 48-high, 48-low, 20-high, 20-low
			GeoRestriction = string.Empty;
			serverUrl = string.Empty;
			ETag = string.Empty;
			VideoThumbnail = string.Empty;
			EpgUrl = string.Empty;
			MediaProfile = string.Empty;
			Status = string.Empty;										// "online", maintenance", "offline", ... or empty
			StatusMsg = string.Empty;
			TreeBuilderUrl = string.Empty;
			ChannelIdentUrl=string.Empty;
			ChannelType = string.Empty;
			// Enabled and HasEpg default to true here, whereas the DataRow constructor maps DBNull
			// in those columns to false.
			Enabled = true;
			RadioBackgroundUrl = string.Empty;
			CDNUrl = string.Empty;
            Exponent = defaultExponentValue;
            PoolServerUrl = string.Empty;
            HasEpg = true;

			// Create a dummy Program
			CreateNoAvailableProgram();
		}

		/// <summary>
		/// channelId is cast directly, so DBNull there throws. Every other nullable string column
		/// becomes empty. After the fields are set, this starts a logo download and, for radio
		/// channels, downloads the background synchronously.
		/// </summary>
		public ProgramChannel(DataRow Row)
		{
			ChannelId = (string)Row["channelId"];
			ShortName = Row["shortName"]==System.DBNull.Value ? String.Empty : (string)Row["shortName"];
			LongName = Row["longName"]==System.DBNull.Value ? String.Empty : (string)Row["longName"];
			Description = Row["description"]==System.DBNull.Value ? String.Empty : (string)Row["description"];
			Language = Row["language"]==System.DBNull.Value ? String.Empty : (string)Row["language"];
			Link = Row["link"]==System.DBNull.Value ? String.Empty : (string)Row["link"];
			LinkText = Row["linktext"]==System.DBNull.Value ? String.Empty : (string)Row["linktext"];
			Logo = Row["logo"]==System.DBNull.Value ? String.Empty : (string)Row["logo"];
			Provider = Row["provider"]==System.DBNull.Value ? String.Empty : (string)Row["provider"];
			Group = Row["Group"]==System.DBNull.Value ? String.Empty : (string)Row["Group"];
			Quality = Row["quality"]==System.DBNull.Value ? String.Empty : (string)Row["quality"];
			GeoRestriction = Row["geoRestriction"]==System.DBNull.Value ? String.Empty : (string)Row["geoRestriction"];
			serverUrl = Row["serverUrl"]==System.DBNull.Value ? String.Empty : (string)Row["serverUrl"];
			ETag = Row["eTag"]==System.DBNull.Value ? String.Empty : (string)Row["eTag"];
			VideoThumbnail = Row["videoThumbnail"]==System.DBNull.Value ? String.Empty : (string)Row["videoThumbnail"];
			EpgUrl = Row["epgUrl"]==System.DBNull.Value ? String.Empty : (string)Row["epgUrl"];
			// A DBNull profile is replaced by a fixed built-in profile, so a stored channel always
			// has a MediaProfile.
			MediaProfile = Row["mediaProfile"]==System.DBNull.Value ? "<mediaProfile>        <profile version=\"589824\" storageformat=\"1\" name=\"\" description=\"\"> <streamconfig majortype=\"{73647561-0000-0010-8000-00AA00389B71}\" streamnumber=\"1\" streamname=\"audio 1\" inputname=\"0\" bitrate=\"32048\" bufferwindow=\"1579\" reliabletransport=\"0\" decodercomplexity=\"\" rfc1766langid=\"en-us\" > <wmmediatype subtype=\"{00000161-0000-0010-8000-00AA00389B71}\"  bfixedsizesamples=\"1\" btemporalcompression=\"0\" lsamplesize=\"744\"> <waveformatex wFormatTag=\"353\" nChannels=\"1\" nSamplesPerSec=\"44100\" nAvgBytesPerSec=\"4006\" nBlockAlign=\"744\" wBitsPerSample=\"16\" codecdata=\"008800000F0000000000\"/> </wmmediatype></streamconfig><streamconfig majortype=\"{73646976-0000-0010-8000-00AA00389B71}\" streamnumber=\"2\" streamname=\"video 2\" inputname=\"1\" bitrate=\"340000\" bufferwindow=\"3000\" reliabletransport=\"0\" decodercomplexity=\"\" rfc1766langid=\"en-us\" > <videomediaprops maxkeyframespacing=\"0\" quality=\"0\"/> <wmmediatype subtype=\"{31435657-0000-0010-8000-00AA00389B71}\"  bfixedsizesamples=\"0\" btemporalcompression=\"1\" lsamplesize=\"0\"> <videoinfoheader dwbitrate=\"340000\" dwbiterrorrate=\"0\" avgtimeperframe=\"400000\"> <rcsource left=\"0\" top=\"0\" right=\"512\" bottom=\"288\"/> <rctarget left=\"0\" top=\"0\" right=\"512\" bottom=\"288\"/> <bitmapinfoheader biwidth=\"512\" biheight=\"288\" biplanes=\"1\" bibitcount=\"24\" bicompression=\"WVC1\" bisizeimage=\"0\" bixpelspermeter=\"0\" biypelspermeter=\"0\" biclrused=\"0\" biclrimportant=\"0\" codecdata=\"250000010FCB8A0FF08F88800000010E1AE43FC23C40\" /> </videoinfoheader></wmmediatype><dataunitextension extensionsystemid=\"{1B1EE554-F9EA-4BC8-821A-376B74E4C4B8}\"  extensiondatasize=\"2\" extensionsysteminfo=\"\"/> <dataunitextension extensionsystemid=\"{C6BD9450-867F-4907-83A3-C77921B733AD}\"  extensiondatasize=\"2\" extensionsysteminfo=\"\"/> </streamconfig></profile> </mediaProfile>" : (string)Row["mediaProfile"];
			Status = Row["status"]==System.DBNull.Value ? String.Empty : (string)Row["status"];
			StatusMsg = Row["statusmsg"]==System.DBNull.Value ? String.Empty : (string)Row["statusmsg"];
			TreeBuilderUrl = Row["treeBuilderUrl"]==System.DBNull.Value ? String.Empty : (string)Row["treeBuilderUrl"];
			ChannelIdentUrl = Row["channelIdentUrl"]==System.DBNull.Value ? String.Empty : (string)Row["channelIdentUrl"];
			ChannelType = Row["channelType"]==System.DBNull.Value ? String.Empty : (string)Row["channelType"];
			Enabled = Row["enabled"]==System.DBNull.Value ? false : (bool)Row["enabled"];
			RadioBackgroundUrl = Row["radioBackgroundUrl"]==System.DBNull.Value ? String.Empty : (string)Row["radioBackgroundUrl"];
			CDNUrl = Row["cdnUrl"]==System.DBNull.Value ? String.Empty : (string)Row["cdnUrl"];
			// REAL columns are expected to arrive as double; DBNull falls back to the default
			// exponent.
			Exponent = Row["exponent"]==System.DBNull.Value ? defaultExponentValue : (double)Row["exponent"];
			PoolServerUrl = Row["poolServerUrl"]==System.DBNull.Value ? String.Empty : (string)Row["poolServerUrl"];
			HasEpg = Row["hasEpg"]==System.DBNull.Value ? false : (bool)Row["hasEpg"];
			
			// Create a dummy Program
			CreateNoAvailableProgram();
			CacheLogo();

			if (this.IsRadio)
			{
				CacheRadioBackgroundXAML();
			}
		}

		/// <summary>
		/// Starts from the parameterless constructor, so any value that ReadXml leaves untouched
		/// keeps its default, including Exponent, HasEpg, EpgUrl, ETag and Enabled.
		/// </summary>
		public static ProgramChannel FromXml(string xml)
		{
			ProgramChannel channel = new ProgramChannel();
			channel.ReadXml(xml);
			return channel;
		}

		/// <summary>
		/// Only the fields that WriteXml emits appear in the output; reading it back with FromXml
		/// leaves fields such as longName and logo empty.
		/// </summary>
		public static string ToXml(ProgramChannel channel)
		{
			StringWriter stringWriter = new StringWriter();
			XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
			channel.WriteXml(xmlTextWriter);
			return stringWriter.ToString();
		}

		/// <summary>
		/// Elements are read by absolute paths under /channel. Most missing string elements reset
		/// their field to empty, and the text is HTML-decoded and trimmed. Exponent and HasEpg
		/// change only when present and parsable.
		/// </summary>
		public void ReadXml(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);

			// cid is the only mandatory element; without it nothing else is read.
			XmlNode node = doc.SelectSingleNode("/channel/cid");
			if (node == null)
			{
				throw new XmlException("ChannelId not found");
			}
			// InnerXml keeps entity escapes, so HtmlDecode turns text such as "&amp;" back into
			// "&".
			this.ChannelId = HttpUtility.HtmlDecode( node.InnerXml ).Trim();

			node = doc.SelectSingleNode("/channel/title");
			ShortName = node==null ? string.Empty : HttpUtility.HtmlDecode( node.InnerXml ).Trim();
			node = doc.SelectSingleNode("/channel/longName");
			LongName = node==null ? string.Empty : HttpUtility.HtmlDecode( node.InnerXml ).Trim();
			node = doc.SelectSingleNode("/channel/description");
			Description = node==null ? string.Empty : HttpUtility.HtmlDecode( node.InnerXml ).Trim();
			node = doc.SelectSingleNode("/channel/language");
			Language = node==null ? string.Empty : HttpUtility.HtmlDecode( node.InnerXml ).Trim();
			node = doc.SelectSingleNode("/channel/link");
			Link = node==null ? string.Empty : HttpUtility.HtmlDecode( node.InnerXml ).Trim();
			node = doc.SelectSingleNode("/channel/linktext");
            LinkText = node == null ? string.Empty : HttpUtility.HtmlDecode(node.InnerXml).Trim();
			node = doc.SelectSingleNode("/channel/logo");
			Logo = node==null ? string.Empty : HttpUtility.HtmlDecode( node.InnerXml ).Trim();
			node = doc.SelectSingleNode("/channel/provider");
			Provider = node==null ? string.Empty : HttpUtility.HtmlDecode( node.InnerXml ).Trim();
			node = doc.SelectSingleNode("/channel/group");
			Group = node==null ? string.Empty : HttpUtility.HtmlDecode( node.InnerXml ).Trim();
			node = doc.SelectSingleNode("/channel/quality");
            // Quality and StatusMsg are decoded but not trimmed, unlike the other fields.
            Quality = node == null ? string.Empty : HttpUtility.HtmlDecode(node.InnerXml);
			node = doc.SelectSingleNode("/channel/geoRestriction");
			GeoRestriction = node==null ? string.Empty : HttpUtility.HtmlDecode( node.InnerXml ).Trim();
			node = doc.SelectSingleNode("/channel/serverUrl");
			serverUrl = node==null ? string.Empty : HttpUtility.HtmlDecode( node.InnerXml ).Trim();
			node = doc.SelectSingleNode("/channel/videoThumbnail");
			VideoThumbnail = node==null ? string.Empty : HttpUtility.HtmlDecode( node.InnerXml ).Trim();
			node = doc.SelectSingleNode("/channel/status");
			Status = node==null ? string.Empty : HttpUtility.HtmlDecode( node.InnerXml ).Trim();
			node = doc.SelectSingleNode("/channel/statusmsg");
			StatusMsg = node==null ? string.Empty : HttpUtility.HtmlDecode( node.InnerXml );
			node = doc.SelectSingleNode("/channel/treeBuilderUrl");
			TreeBuilderUrl = node==null ? string.Empty : HttpUtility.HtmlDecode( node.InnerXml ).Trim();
			node = doc.SelectSingleNode("/channel/channelIdentUrl");
			ChannelIdentUrl = node==null ? string.Empty : HttpUtility.HtmlDecode( node.InnerXml ).Trim();
			node = doc.SelectSingleNode("/channel/channelType");
			ChannelType = node==null ? string.Empty : HttpUtility.HtmlDecode( node.InnerXml ).Trim();
			node = doc.SelectSingleNode("/channel/radioBackgroundUrl");
			RadioBackgroundUrl = node==null ? string.Empty : HttpUtility.HtmlDecode( node.InnerXml ).Trim();
			node = doc.SelectSingleNode("/channel/cdnUrl");
			CDNUrl = node==null ? string.Empty : HttpUtility.HtmlDecode( node.InnerXml ).Trim();
			node = doc.SelectSingleNode("/channel/exponent");
            if (node != null)
            { double tmpVal;
              // Invariant culture makes "2.5" parse the same under any locale; text that cannot be
              // parsed leaves the previous Exponent.
              if (double.TryParse(HttpUtility.HtmlDecode(node.InnerXml).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out tmpVal))
                  this.Exponent = tmpVal;
            }
			node = doc.SelectSingleNode("/channel/poolServerUrl");
			PoolServerUrl = node==null ? string.Empty : HttpUtility.HtmlDecode( node.InnerXml ).Trim();
            // hasEpg
            node = doc.SelectSingleNode("/channel/hasEpg");
            if (node != null)
            {
                bool hasEpg;
                // bool.TryParse accepts only "true" or "false" in any letter case; "1" fails and
                // HasEpg keeps its value.
                if (bool.TryParse(HttpUtility.HtmlDecode(node.InnerXml).Trim(), out hasEpg))
                {
                    this.HasEpg = hasEpg;
                }
            }
                        
			// Add the Programs	(may need to load these in separate thread later)
			XmlNodeList nl = doc.SelectNodes("/channel/item");
			// Program ids count from 1 in document order, and skipped items still use up a number.
			// With three items where the second has no title, the ids kept are "1" and "3".
			int i = 1;
			foreach (XmlNode item in nl)
			{
				// Items are appended to whatever programItems already holds; nothing is cleared
				// first.
				AddProgram(item, i++);
			}

			// Process MediaProfile
			XmlNode profileNode = doc.SelectSingleNode("/channel/mediaProfile");
			if (profileNode != null)
			{
				// Use the child profile from the mediaProfile tag
				MediaProfile = profileNode.OuterXml.Trim();
			}
			else
			{
				// Assume the channel match is a profileNode, and wrap it in mediaProfile
				profileNode = doc.SelectSingleNode("/channel/profile");
				if (profileNode != null)
					MediaProfile = "<mediaProfile>" + profileNode.OuterXml.Trim() + "</mediaProfile>";
			}

			// For a channel made by FromXml with neither mediaProfile nor profile present,
			// MediaProfile is empty, so this load throws after the programs have already been
			// added.
			XmlDocument mediaProfileDoc = new XmlDocument();
			mediaProfileDoc.LoadXml(MediaProfile);

			XmlNode profileSelectNode = mediaProfileDoc.SelectSingleNode("/mediaProfile/profile");
			if (profileSelectNode == null)
			{
				throw new XmlException("Couldn't find path /mediaProfile/profile");
			}

			// Caching runs only after the XML has fully validated, so a channel that fails parsing
			// starts no downloads.
			CacheLogo();

			if (this.IsRadio)
			{
				CacheRadioBackgroundXAML();
			}
		}

		/// <summary>
		/// Writes an RSS-style channel element with a subset of the fields and every program in
		/// programItems. MediaProfile is written raw, so it must already be well-formed XML.
		/// </summary>
		public void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("channel");

			writer.WriteElementString("title", ShortName);				// RSS required
			writer.WriteElementString("link", Link);
			writer.WriteElementString("linktext", LinkText);
			writer.WriteElementString("cid", ChannelId);
			writer.WriteElementString("videoThumbnail", VideoThumbnail);
			writer.WriteElementString("status", Status);
			writer.WriteElementString("statusmsg", StatusMsg);

			foreach (ProgramItem item in programItems)
			{
				writer.WriteStartElement("item");
				writer.WriteElementString("title", item.ProgramName);
				writer.WriteElementString("description", item.Description);
				writer.WriteElementString("link", item.Link);
				writer.WriteElementString("linktext", item.LinkText);
				// The "u" pattern yields a dashed universal form that AddProgram parses directly,
				// because it contains '-'.
				writer.WriteElementString("start", item.StartTime.ToString("u"));
				// Duration is in seconds, matching how it is read back and used with AddSeconds.
				writer.WriteElementString("duration", item.Duration.ToString());
				writer.WriteEndElement();
			}

			// MediaProfile can be in 2 parts: version 1: profile node, 2.0: mediaProfile node
			writer.WriteRaw(MediaProfile);

			writer.WriteEndElement();
		}

		public override string ToString()
		{
			return ChannelId + " " + Description;
		}

		/// <summary>
		/// Load in the program
		/// </summary>
		/// <param name="db"></param>
		public void LoadPrograms(ISqlStorage db)
		{
			// Clear members
			lock (partialProgramItems)
			{
				// The handle is kept for the reloads done by HasCurrentProgramChanged. With a null
				// db the full list is still cleared while the partial list is left as it was.
				this.db = db;
				lock(programItems)
				{
					// This also discards programs that ReadXml or AddProgram put into the full
					// list, because the list is rebuilt only from storage.
					programItems.Clear();
				}
				if (db != null)
				{
					partialProgramItems.Clear();
					// Single quotes are doubled so the id stays inside the SQL string literal;
					// rows come back in startDate order, which the gap logic below depends on.
					DataSet ds = db.ExecuteDataSet(String.Format("SELECT * FROM Program WHERE channelId='{0}' order by startDate", this.ChannelId == null ? null : this.ChannelId.Replace("'", "''")));

					for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
					{
						DataRow row = ds.Tables[0].Rows[i];
						ProgramItem program = new ProgramItem(row);
						lock(programItems)
						{
							programItems.Add(program);
						}

						DateTime dtTimeNow = NTPClockSingleton.Instance.Clock.UTC;
						DateTime nextDay = dtTimeNow.AddHours(24);
						// Select programs for past, present and future 24h. At most 30 entries,
						// fillers included, go into the partial list; rows come ordered by
						// startDate, so it is cut at the latest programs, while every row still
						// goes into the full list.
						if (partialProgramItems.Count < 30 &&
							((dtTimeNow >= program.StartTime && dtTimeNow < program.StartTime.AddSeconds(program.Duration))
							|| (program.StartTime >= dtTimeNow && program.StartTime <= nextDay)))
						{
							// A gap is measured from the end of the last partial entry. For
							// example, an entry at 20:00 lasting 1800 seconds ends at 20:30; if
							// the next program starts at 20:45, a 900-second filler named "Coming
							// up " plus that program's name is inserted.
							if (partialProgramItems.Count > 0)
							{
								// return the end time of last item
								DateTime lastEndTime = partialProgramItems[partialProgramItems.Count-1].StartTime
									+ TimeSpan.FromSeconds(partialProgramItems[partialProgramItems.Count-1].Duration);

								// There is a gap between the programs, add filler for the time between
								if ((program.StartTime - lastEndTime).TotalSeconds >= 1)
								{
									ProgramItem filler = new ProgramItem();
									filler.StartTime = lastEndTime;
									filler.ProgramId = "Filler";
									// The cast drops any fractional seconds of the gap.
									filler.Duration = (int)(program.StartTime - lastEndTime).TotalSeconds;
									filler.ProgramName = "Coming up " + program.ProgramName;
									partialProgramItems.Add(filler);
								}
							}
							partialProgramItems.Add(program);
						}
					}
				}
			}
		}

		/// <summary>
		/// Creates the blank program used when no program information is available
		/// </summary>
		private void CreateNoAvailableProgram()
		{
			this.noProgram = new ProgramItem();
			this.noProgram.ChannelId = this.ChannelId;
			// ProgramId "-1" marks the placeholder; the time and percent properties test for it
			// and return empty values.
			this.noProgram.ProgramId = "-1";
			this.noProgram.ProgramName = "";
			this.noProgram.Description = "We are sorry, Program description currently unavailable. Please check later.";
			this.noProgram.Link = "http://404";
			this.noProgram.LinkText = "404";
			this.noProgram.GUID = "";
			this.noProgram.PubDate = DateTime.MinValue;
			this.noProgram.Category = "";
			this.noProgram.Rating = "";
			this.noProgram.GeoRestriction = "";
			this.noProgram.StartTime = DateTime.MinValue;
			this.noProgram.Duration = 0;
		}
		
		/// <summary>
		/// Adds a program node from rss
		/// </summary>
		/// <param name="node">&lt;item&gt; from the rss feed</param>
		/// <param name="id">program unique id in the rss feed</param>
		public void AddProgram(XmlNode node, int id)
		{
			// Returns without adding anything when both title and name are missing, or when start
			// is missing or cannot be parsed. A missing or bad duration only logs and keeps 0.
			ProgramItem program = new ProgramItem();
			program.ChannelId = this.ChannelId;
			program.ProgramId = id.ToString();

			XmlNode titleNode = node.SelectSingleNode("title");
			if (titleNode == null)
			{
				titleNode = node.SelectSingleNode("name");
			}
			if (titleNode == null)
			{
				log.Error("No program title");
				return;
			}

			program.ProgramName = HttpUtility.HtmlDecode( titleNode.InnerXml ).Trim();

			XmlNode descNode = node.SelectSingleNode("description");
			if (descNode != null)
				program.Description = HttpUtility.HtmlDecode( descNode.InnerXml ).Trim();
			else
				program.Description = "";

            XmlNode linkNode = node.SelectSingleNode("link");
			if (linkNode != null)
                program.Link = HttpUtility.HtmlDecode(linkNode.InnerXml).Trim();
			else
                program.Link = "";

			XmlNode linktextNode = node.SelectSingleNode("linktext");
			if (linktextNode != null)
                program.LinkText = HttpUtility.HtmlDecode(linktextNode.InnerXml).Trim();
			else
                program.LinkText = "";

			XmlNode startNode = node.SelectSingleNode("start");
			if (startNode == null)
			{
				log.Error("Program:" + program.ProgramName + " channel:" + this.ChannelId + " doesn't have start time");
				return;
			}
			string startTime = startNode.InnerXml.Trim();
			// A 14-character value without dashes is taken as YYYYMMDDhhmmss and becomes
			// "YYYY-MM-DD hh:mm:ss". Insertions run from the back so that earlier offsets stay
			// valid.
			if (startTime.IndexOf('-') < 0 && startTime.Length == 14)
			{
				startTime = startTime.Insert(12, ":");
				startTime = startTime.Insert(10, ":");
				startTime = startTime.Insert(8, " ");
				startTime = startTime.Insert(6, "-");
				startTime = startTime.Insert(4, "-");
			}

			try 
			{			
				// Values without a zone are taken as UTC and zoned values are converted, so
				// StartTime is always UTC; parsing otherwise follows the current culture.
				program.StartTime = DateTime.Parse(startTime, CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
			} 
			catch 
			{ 
				log.Error("Parsing Error on program:" + program.ProgramName + " channel:" + this.ChannelId);
				return;
			}

			program.Duration = 0;
			XmlNode durationNode = node.SelectSingleNode("duration");
			try
			{
				// A missing duration element throws here on the null node; the catch keeps
				// Duration at 0 and the program is still added.
				program.Duration = long.Parse(durationNode.InnerXml);
			}
			catch
			{
				log.Error("Couldn't parse duration on program:" + program.ProgramName + " channel:" + this.ChannelId);
			}

			// This goes only into the full list; the partial list that drives CurrentProgram
			// changes only through LoadPrograms.
			AddProgram(program);
			Application.GetApplication().Log.Info("EPG Added Program: " + program.ToString());
		}

		public void AddProgram(ProgramItem program)
		{
			lock (programItems)
			{
				programItems.Add(program);
			}
			log.Debug("Program " + (program.ProgramName == null ? String.Empty : program.ProgramName) + " has been added Channel " + this.ChannelId);
		}

		/// <summary>
		/// Sorts the list of programs
		/// </summary>
		private void SortPrograms()
		{
			ProgramItem.ProgramItemComparer c = new ProgramItem.ProgramItemComparer();
			lock (programItems)
			{
				programItems.Sort(c);
			}
		}

		// Compare the current program to the one we had stored earlier
		// records the current index if it has changed and returns true if 
		// the current program has changed
		public bool HasCurrentProgramChanged()
		{
			// An index of -1, meaning nothing on air, never counts as a change. Any other index
			// that differs from the stored one triggers a reload from storage.
			int currentIndex = ComputeCurrentProgramIndex();
			if (currentIndex != -1 && currentIndex != this.nCurrentProgramIndex)
			{
				LoadPrograms(this.db);
				if (this.partialProgramItems.Count > 0)
				{
					// After the reload the partial list begins with the earliest matching row,
					// which is the program on air if one exists, so index 0 is taken as current.
					this.nCurrentProgramIndex = 0;
				}
				else
				{
					this.nCurrentProgramIndex = -1;
				}

				return true;
			}
			return false;
		}

		private int ComputeCurrentProgramIndex()
		{
			// Linear scan in list order; the first entry whose [start, start+duration) holds the
			// current time wins, fillers included.
			DateTime currenttime = NTPClockSingleton.Instance.Clock.UTC;
			for (int i = 0; i < partialProgramItems.Count; i++)
			{
				ProgramItem program = partialProgramItems[i];
				if (currenttime >= program.StartTime && currenttime < program.StartTime.AddSeconds(program.Duration))
				{
					return i;
				}
			}
			return -1;
		}

		private ProgramItem noProgram = null;
		/// <summary>
		/// CurrentProgram in UTC
		/// </summary>
		public ProgramItem CurrentProgram
		{
			get
			{
				// The result is never null; any out-of-range index yields the placeholder.
				if (nCurrentProgramIndex != -1 && nCurrentProgramIndex < this.partialProgramItems.Count)
				{
					ProgramItem tmp = this.partialProgramItems[nCurrentProgramIndex];
					if (tmp != null)
						return tmp;
					else
						return this.noProgram;
				}
				else
				{
					return this.noProgram;
				}
			}
		}

		public ProgramItem NextProgram
		{
			get
			{
				if (this.nCurrentProgramIndex != -1)
				{
					if (this.nCurrentProgramIndex + 1 < this.partialProgramItems.Count)
					{
						// A single filler right after the current entry is skipped. With [current,
						// filler, B] this returns B, and if the filler is last it returns the
						// placeholder.
						if (this.partialProgramItems[this.nCurrentProgramIndex + 1].ProgramId != "Filler")
						{
							return this.partialProgramItems[this.nCurrentProgramIndex + 1];
						}
						else if (this.nCurrentProgramIndex + 2 < this.partialProgramItems.Count)
						{
							return this.partialProgramItems[this.nCurrentProgramIndex + 2];
						}
					}
				}
				return this.noProgram;
			}
		}

		public double CurrentProgramPercentComplete
		{
			get
			{
				ProgramItem program = this.CurrentProgram;
				if (program != null && program.ProgramId != "-1")
				{
					DateTime now = NTPClockSingleton.Instance.Clock.UTC;
					TimeSpan span = now - program.StartTime;
					if (program.Duration > 0)
					{
						// For example, a program lasting 3600 seconds, read 900 seconds after its
						// start, gives 900 / 3600 * 100 = 25; values past the end are capped at
						// 100.
						double percentComplete = (span.TotalSeconds / (double)program.Duration * 100);
						if (percentComplete > 100.0)
						{
							percentComplete = 100.0;
						}
						return percentComplete;
					}
				}
				return 0.0;
			}
		}

		public string CurrentProgramName
		{
			get
			{
				ProgramItem program = this.CurrentProgram;
				if (program != null)
				{
					return program.ProgramName;
				}
				return "";
			}
		}
		public string NextProgramName
		{
			get
			{
				ProgramItem program = this.NextProgram;
				if (program != null)
				{
					return program.ProgramName;
				}
				return "";
			}
		}
		public string CurrentProgramStartTime
		{
			get
			{
				ProgramItem program = this.CurrentProgram;
				if (program != null && program.ProgramId != "-1")
				{
					// StartTime is UTC and is shown in local time in 24-hour HH:mm form.
					return program.StartTime.ToLocalTime().ToString("HH:mm");
				}
				return "";
			}
		}
		public string NextProgramStartTime
		{
			get
			{
				ProgramItem program = this.NextProgram;
				if (program != null && program.ProgramId != "-1")
				{
					return program.StartTime.ToLocalTime().ToString("HH:mm");
				}
				return "";
			}
		}
		public string CurrentProgramEndTime
		{
			get
			{
				ProgramItem program = this.CurrentProgram;
				if (program != null && program.ProgramId != "-1")
				{
					DateTime dt = program.StartTime.ToLocalTime();
					dt = dt.AddSeconds(program.Duration);
					return dt.ToString("HH:mm");
				}
				return "";
			}
		}
		public string NextProgramEndTime
		{
			get
			{
				ProgramItem program = this.NextProgram;
				if (program != null && program.ProgramId != "-1")
				{
					DateTime dt = program.StartTime.ToLocalTime();
					dt = dt.AddSeconds(program.Duration);
					return dt.ToString("HH:mm");
				}
				return "";
			}
		}
		/// <summary>
		/// Truncates the description down to the nearest space or full stop before the specified length
		/// </summary>
		/// <param name="Desc"></param>
		/// <param name="Length"></param>
		/// <returns></returns>
		protected string GetTruncatedProgramDesc(string Desc, int Length)
		{
			// With Length 256 and a 300-character text, the first 253 characters are kept. They
			// are cut back to the last space or full stop, which is dropped, and "..." is
			// appended, so the result never exceeds 256 characters.
			if (Desc.Length > Length)
			{
				string OrigDesc = Desc.Substring(0,Length - 3);
				int LastSpace = OrigDesc.LastIndexOfAny(" .".ToCharArray());
				if (LastSpace != -1)
				{
					OrigDesc = OrigDesc.Substring(0,LastSpace);
				}
				OrigDesc += "...";
				return OrigDesc;
			}
			return Desc;			
		}
		public string CurrentProgramDescription
		{
			get
			{
				ProgramItem program = this.CurrentProgram;
				if (program != null)
				{
							return this.GetTruncatedProgramDesc(program.Description,256);
				}
				return "";
			}
		}
		public string NextProgramDescription
		{
			get
			{
				ProgramItem program = this.NextProgram;
				if (program != null)
				{
							return this.GetTruncatedProgramDesc(program.Description,256);
				}
				return "";
			}
		}
		public string CurrentProgramDuration
		{
			get
			{
				ProgramItem program = this.CurrentProgram;
				if (program != null)
				{
					// Integer division by 60 truncates, so 5399 seconds shows as "89 minutes".
					return String.Format("{0} minutes",program.Duration / 60);
				}
				return "";
			}
		}
		public string NextProgramDuration
		{
			get
			{
				ProgramItem program = this.NextProgram;
				if (program != null)
				{
					return String.Format("{0} minutes",program.Duration / 60);
				}
				return "";
			}
		}

		/// <summary>
		/// Typical use is ResetIterator, then a loop on StepIterator that reads the Iterator*
		/// properties on each pass.
		/// </summary>
		public void ResetIterator()
		{
            this.nIteratorIndex = -1;
		}

        public string IteratorProgramName
        {
            get
            {
                if (this.nIteratorIndex < this.partialProgramItems.Count && this.nIteratorIndex >= 0)
                {
                    ProgramItem program = this.partialProgramItems[nIteratorIndex];
                    if (program != null)
                    {
                        // Joins the local weekday name, the local short time in the current
                        // culture's format, and the program name.
                        return program.StartTime.ToLocalTime().DayOfWeek + " " +
                            program.StartTime.ToLocalTime().ToShortTimeString() + " " +
                            program.ProgramName;
                    }
                }
                return "";
            }
        }
        public string IteratorProgramDescription
        {
            get
            {
                if (this.nIteratorIndex < this.partialProgramItems.Count && this.nIteratorIndex >= 0)
                {
                    ProgramItem program = this.partialProgramItems[nIteratorIndex];
                    if (program != null)
                    {
                        return program.Description;
                    }
                }
                return "";
            }
        }

		public int IteratorIndex
		{
			get { return this.nIteratorIndex; }
		}

		public bool StepIterator()
		{
			// With three entries the index goes from -1 to 0, 1 and 2, then the next call returns
			// false; an empty list returns false at once.
			if (nIteratorIndex < this.partialProgramItems.Count - 1)
			{
				nIteratorIndex++;
				return true;
			}
			return false;
		}

		/// <summary>
		/// These Get* members are read-only views of the stored fields.
		/// </summary>
		public string GetChannelName
		{
			get{return this.ChannelId;}
		}

		public string GetMediaProfile
		{
			get{return this.MediaProfile;}
		}

		public string GetTreeServer
		{
			get{return this.TreeBuilderUrl;}
		}

		public string GetCDNUrl
		{
			get{return this.CDNUrl;}
		}

		public string GetMMSServerURL
		{
			get{return this.serverUrl;}
		}

		public double GetExponent
		{
			get{return this.Exponent;}
		}

		public string GetPoolServer
		{
			get{return this.PoolServerUrl;}
		}

		public bool GetHasEpg
		{
			get{return this.HasEpg;}
		}

		public override bool Equals(object obj)
		{
			if (obj == null || !(obj is ProgramChannel))
			{
				return false;
			}
			else
			{
				ProgramChannel c = (ProgramChannel)obj;
				// Compares the listed string, double and bool fields. ETag, Enabled, PoolServerUrl
				// and the program lists are not compared, and a null string field on this side
				// throws.
				if (this.ChannelId.Equals(c.ChannelId) &&
					this.ShortName.Equals(c.ShortName) &&
					this.LongName.Equals(c.LongName) &&
					this.Description.Equals(c.Description) &&
					this.Language.Equals(c.Language) &&
					this.Link.Equals(c.Link) &&
					this.LinkText.Equals(c.LinkText) &&
					this.Logo.Equals(c.Logo) &&
					this.Provider.Equals(c.Provider) &&
					this.Group.Equals(c.Group) &&
					this.Quality.Equals(c.Quality) &&
					this.GeoRestriction.Equals(c.GeoRestriction) &&
					this.serverUrl.Equals(c.serverUrl) &&
					this.VideoThumbnail.Equals(c.VideoThumbnail) &&
					this.EpgUrl.Equals(c.EpgUrl) &&
					this.MediaProfile.Equals(c.MediaProfile) &&
					this.Status.Equals(c.Status) &&
					this.StatusMsg.Equals(c.StatusMsg) &&
					this.TreeBuilderUrl.Equals(c.TreeBuilderUrl) &&
					this.ChannelIdentUrl.Equals(c.ChannelIdentUrl) &&
					this.ChannelType.Equals(c.ChannelType) &&
					this.RadioBackgroundUrl.Equals(c.RadioBackgroundUrl) &&
					this.CDNUrl.Equals(c.CDNUrl) &&
					this.Exponent.Equals(c.Exponent) &&
					this.HasEpg.Equals(c.HasEpg)
					)
				{
					return true;
				}
				return false;
			}
		}
		
		// Returns true if filePath resolves to a location inside folder.
		private static bool IsInsideFolder(string folder, string filePath)
		{
			try
			{
				// A separator is appended to the base so that a sibling such as "LogoCache2"
				// cannot pass the prefix test for "LogoCache"; GetFullPath resolves ".." segments
				// before comparing.
				string baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
				string full = Path.GetFullPath(filePath);
				return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception)
			{
				// Paths that GetFullPath rejects, for example ones with invalid characters, count
				// as outside.
				return false;
			}
		}

		/// <summary>
		/// One logger is shared by every channel instance.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger( MethodInfo.GetCurrentMethod().DeclaringType );
		private ISqlStorage db;
	}
}
