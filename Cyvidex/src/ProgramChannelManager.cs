/*
 * Keeps the program channels in memory as one shared instance, sorted by channel id, and backs
 * them with a per-user copy of a Jet or SQLite database. Load must run first: it copies or
 * upgrades the database file and then fills the channel list from the enabled rows. GetAllChannels
 * polls a channel list URL with ETag checks, writes every channel it finds to the database and
 * caches them in allChannels. SetAllowedChannels and SetAllowedFeeds later use that cache, or
 * stream descriptors, to add, update and remove the displayed channels. Each change is pushed to
 * registered observers and, through IJsProxy script calls, to every open form. A one-second timer
 * reports channels whose current programme changed.
 */
using System;
using System.Collections;
using System.Threading;
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Xml;
using System.IO;
using System.Runtime.InteropServices;

using Pelbeza.Services.WebService;
using Pelbeza.Storage;
using Pelbeza.Storage.JetDB;
using Pelbeza.Storage.SQLite;
using Pelbeza.Configuration;

namespace Cyvidex
{
    /// <summary>
    /// Exposed to COM because OnFormReady registers this instance with each form's script engine
    /// through JsRegisterCOMObject.
    /// </summary>
    [ComVisible(true)]
    public class ProgramChannelManager : Cyvidex.IFormUIObserver
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Storage chosen by InitializeDB from the file extension; it is null until Load has run,
		/// and every query, insert and update here goes through it.
		/// </summary>
		private Pelbeza.Storage.ISqlStorage db;
        /// <summary>
        /// Created lazily by the Instance getter; the private constructor leaves Instance as the
        /// only way to obtain an object.
        /// </summary>
        private static ProgramChannelManager instance;

        /// <summary>
        /// Callback type run on each tick of allChannelTimer.
        /// </summary>
        public delegate void FilterChannel();
        /// <summary>
        /// Invocation list read by AllChannelTimerCallback; ScheduleGetAllChannel appends to this
        /// field directly.
        /// </summary>
        private FilterChannel filterChannelHandlers;

        /// <summary>
        /// Add and remove are marked Synchronized, so they lock on this instance while the handler
        /// list is rebuilt.
        /// </summary>
        private event FilterChannel filterChannel
        {
            // Serializes concurrent subscriptions so two additions cannot overwrite each other's
            // delegate chain.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                filterChannelHandlers += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                filterChannelHandlers -= value;
            }
        }

        /// <summary>
        /// Periodic timer created by ScheduleGetAllChannel; the AllChannelPollTime setter
        /// reschedules it.
        /// </summary>
        private System.Threading.Timer allChannelTimer;

        /// <summary>
        /// Creates the single instance on first access; later reads return the same object.
        /// </summary>
        public static ProgramChannelManager Instance
        {
            get
            { 
                if (instance == null)
                    instance = new ProgramChannelManager();
                return instance;
            }
        }

        /// <summary>
        /// Channels currently shown, keyed by channel id string and kept in key order by
        /// SortedList; GetChannel, GetNextChannel and GetPreviousChannel all work on that sorted
        /// index. Members that touch it lock on SyncRoot.
        /// </summary>
        private System.Collections.SortedList channels = new System.Collections.SortedList();

        /// <summary>
        /// IProgramChannelManagerObserver instances told about added, removed and
        /// current-programme-changed channels.
        /// </summary>
        private ArrayList observers = new ArrayList();

        // ProgramItem timer
        private Timer UpdateTimer = null;
        
        /// <summary>
        /// Poll period in milliseconds: 900000 ms is 15 minutes. A ttl attribute in the channel
        /// list replaces it.
        /// </summary>
        private int allChannelPollTime = 900000;        
        /// <summary>
        /// ETag sent in If-None-Match; empty means no request has been made yet in this process.
        /// </summary>
        private string allChannelEtag = String.Empty;
        /// <summary>
        /// Channels parsed from the last channel list response, keyed by channel id;
        /// SetAllowedChannels reads it under SyncRoot to decide what to add or update.
        /// </summary>
        private Hashtable allChannels = new Hashtable();

        /// <summary>
        /// Preferred channel for DefaultChannel; null or empty makes it fall back to the first
        /// channel in key order.
        /// </summary>
        protected string defaultChannelId = null;

        /// <summary>
        /// Private so that only Instance can create the object.
        /// </summary>
        private ProgramChannelManager()
        {
        }
        /// <summary>
        /// Script proxies of forms that reported ready; every Js* helper sends its call to each
        /// entry.
        /// </summary>
        ArrayList forms = new ArrayList();

        /// <summary>
        /// Fixed name reported by this observer.
        /// </summary>
        public string Name
        {
            get
            {
                return "ProgramChannelManager";
            }
        }

        /*--------------------------------------------------------------------------*\
        Database methods
        \*--------------------------------------------------------------------------*/
        void DBValue2Int(out int dest, object value)
        {
            // A boxed long has to be unboxed as long before it is narrowed; unboxing it straight
            // to int throws InvalidCastException. Any other type is unboxed as int and throws
            // unless it is exactly an int.
            if (value is long)
            {
                dest = (int)(long)value;
            }
            else
            {
                dest = (int)value;
            }
        }
        /// <summary>
        /// Doubles single quotes so a value can sit inside a '...' SQL literal; for example O'Neil
        /// becomes O''Neil. Null is returned unchanged, and concatenating it gives the empty
        /// literal ''.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }
        /// <summary>
        /// Opens the programs database in the user's app data directory. It first copies the
        /// bundled file there if no copy exists. A local copy is replaced by the bundled one when
        /// it cannot be loaded, when it has no Version row, or when its major.minor is lower than
        /// the bundled file's. Demo mode always works on a freshly overwritten demo.db.
        /// </summary>
        void InitializeDB()
        {
            // Path of the bundled database, read from the application's configuration.
            string dbSource = AppConfig.GetConfig.ReadString(
                Application.Name + "/configuration/database/programs");
            // Remembered so that a second storage of the same kind can open the bundled file for
            // the version check.
            Type sqlT;
            // The extension is compared case-insensitively, so .MDB also selects Jet; every other
            // extension selects SQLite.
            if (string.Compare(Path.GetExtension(dbSource), ".mdb", true) == 0)
            {
                db = new JetDBStorage();
                sqlT = typeof(JetDBStorage);
            }
            else
            {
                db = new SQLiteStorage();
                sqlT = typeof(SQLiteStorage);
                // Registers on a static event; the handler receives the path of the damaged file
                // and tries to restore it.
                SQLiteConnectionHelper.onDatabaseImageMalformed += new SQLiteConnectionHelper.OnDatabaseMalformed(HandleOnDatabaseImageMalformed);
            }
            DataSet result;
            // Relative dbSource values keep their subfolders, for example data\programs.db becomes
            // <appdata>\data\programs.db. If dbSource is rooted, Path.Combine returns dbSource
            // itself.
            string targetDbSource = Path.Combine(
                Pelbeza.Configuration.AppConfig.GetConfig.CurrentUserAppDataDir,
                dbSource);
            // Creates the whole missing folder chain before the copy, which would fail without it.
            if (!Directory.Exists(Path.GetDirectoryName(targetDbSource)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(targetDbSource));
            }

            // Copies only when no local file exists, so an existing per-user database and its
            // edits survive a restart.
            if (!System.IO.File.Exists(targetDbSource))
                System.IO.File.Copy(dbSource, targetDbSource, true);

            // Copy demo.db to local data directory and load it
            if (Application.GetApplication().DemoMode)
            {
                targetDbSource = Path.Combine(
                    Pelbeza.Configuration.AppConfig.GetConfig.CurrentUserAppDataDir,
                    "demo.db");
                System.IO.File.Copy(dbSource, targetDbSource, true);
                db.Load(targetDbSource);
            }
            else
            {
                // Load returning false sends control to the else branch, which overwrites the
                // local file and loads it again.
                if (db.Load(targetDbSource))
                {
                    result = db.ExecuteDataSet("SELECT major,minor FROM Version;");
                    // A missing Version table or an empty one counts as an unusable copy; db is
                    // disposed first so the file is released before it is overwritten.
                    if (result.Tables.Count == 0 || result.Tables[0].Rows.Count == 0)
                    {
                        db.Dispose();
                        System.IO.File.Copy(dbSource, targetDbSource, true);
                        db.Load(targetDbSource);
                    }
                    else
                    {
                        // Opens the bundled file with the same storage type as db. The bundled
                        // file must hold a Version row, or Rows[0] below throws.
                        ISqlStorage tmp = (ISqlStorage)Activator.CreateInstance(sqlT);
                        tmp.Load(dbSource);

                        int l_major, l_minor;
                        DBValue2Int(out l_major, result.Tables[0].Rows[0]["major"]);
                        DBValue2Int(out l_minor, result.Tables[0].Rows[0]["minor"]);
                        // Trace: local 1.2 against bundled 1.3 compares below zero, so the copy is
                        // replaced; 1.3 against 1.3, or a newer local 2.0, keeps the user's file.
                        Version local = new Version(l_major, l_minor);

                        result = tmp.ExecuteDataSet("SELECT major,minor FROM Version;");
                        int r_major, r_minor;
                        DBValue2Int(out r_major, result.Tables[0].Rows[0]["major"]);
                        DBValue2Int(out r_minor, result.Tables[0].Rows[0]["minor"]);
                        Version repository = new Version(r_major, r_minor);

                        if (local.CompareTo(repository) < 0)
                        {
                            // Disposing before File.Copy releases the handle on the file that is
                            // about to be overwritten.
                            db.Dispose();
                            System.IO.File.Copy(dbSource, targetDbSource, true);
                            db.Load(targetDbSource);
                        }

                        tmp.Dispose();
                    }
                }
                else
                {
                    System.IO.File.Copy(dbSource, targetDbSource, true);
                    db.Load(targetDbSource);
                }
            }
        }

        /// <summary>
        /// Must be called before any member that queries db; it prepares the database and then
        /// fills channels.
        /// </summary>
        public void Load()
        {
            InitializeDB();
            Reload();
        }

        /// <summary>
        /// Removes every loaded channel through RemoveChannel, so observers and forms hear each
        /// removal, then adds one channel per enabled database row.
        /// </summary>
        public void Reload()
        {
            // Keys are copied first because RemoveChannel changes channels, and enumerating Keys
            // during that change would throw.
            string[] keys = new string[channels.Count];
            channels.Keys.CopyTo(keys, 0);
            foreach (string key in keys)
            {
                RemoveChannel(key);
            }

            // The DESC order only sets the order in which channels are added and announced;
            // channels itself stays sorted by key.
            DataSet result = db.ExecuteDataSet(
                "SELECT * FROM Channel WHERE enabled=1 ORDER BY channelId DESC;");
            // The fallback runs only when the result holds no table at all; a table with zero rows
            // skips it and leaves channels empty. The fallback takes the single highest channelId
            // row, whether or not it is enabled.
            if (result.Tables.Count == 0)
            {
                result = db.ExecuteDataSet(
                    "SELECT * FROM Channel ORDER BY channelId DESC LIMIT 1;");

                if (result.Tables.Count == 0)
                {
                    log.Error("No Channels Available");
                    throw new ApplicationException("No Channels Available");
                }
            }
            for (int i = 0; i < result.Tables[0].Rows.Count; ++i)
            {
                DataRow row = result.Tables[0].Rows[i];
                // Builds the channel from its row and loads its programmes before AddChannel
                // announces it.
                ProgramChannel c = new ProgramChannel(row);
                c.LoadPrograms(db);
                AddChannel(c);
            }
        }

        /// <summary>
        /// Appends the handler and starts a timer whose first tick comes after one full period, not
        /// at once; with the default 900000 that is 15 minutes. It must run before
        /// AllChannelPollTime is set.
        /// </summary>
        public void ScheduleGetAllChannel(FilterChannel filterChannelDelegate)
        {            
            filterChannelHandlers += new Cyvidex.ProgramChannelManager.FilterChannel(filterChannelDelegate);
            this.allChannelTimer = new Timer(new TimerCallback(AllChannelTimerCallback), null, allChannelPollTime, allChannelPollTime);
        }

        // set timer for GetAllChannelFromTaggedWebService
        public int AllChannelPollTime
        {
            get 
            {
                return allChannelPollTime;
            }
            set
            {
                // Zero and negative values are ignored. Change is called on the timer created by
                // ScheduleGetAllChannel, so setting this before that call throws
                // NullReferenceException.
                if (value > 0)
                {
                    allChannelPollTime = value;
                    this.allChannelTimer.Change(this.allChannelPollTime, this.allChannelPollTime);                    
                }
            }            
        }       
        /// <summary>
        /// Runs on a thread-pool thread at each tick and invokes every handler added by
        /// ScheduleGetAllChannel; with none it does nothing.
        /// </summary>
        private void AllChannelTimerCallback(Object obj)
        {             
            if (filterChannelHandlers != null)
                filterChannelHandlers();
        }

        // send a HttpWebRequest to the param url. 
        // add Etag to check that the webpage is not modified.
        public void GetAllChannels(string url)
        {
            // Up to three attempts, spent only on connect, send, receive and timeout failures.
            // Three such failures in a row end the loop with nothing logged beyond the opening
            // Info line.
            int cRetry = 3;

            if (log.IsInfoEnabled)
                log.Info("Get All Channels " + url );
            while (cRetry > 0)
            {                        
                try
                {
                    HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
                    // Ten seconds; running out ends in a WebException with status Timeout, which
                    // uses up one retry.
                    request.Timeout = 10000;
                    request.UserAgent = "EPG Browser";
                    request.Accept = "text/*";

                    // The first call in the process sends a fresh GUID, which is not expected to
                    // match any server ETag, so a full body comes back. After that first attempt,
                    // even if it fails, the field is no longer empty, and later ttl values go
                    // through the AllChannelPollTime setter.
                    bool initPollTime = (allChannelEtag == string.Empty);
                    if (initPollTime)
                        allChannelEtag = Guid.NewGuid().ToString();
                    request.Headers.Add("If-None-Match: " + allChannelEtag);

                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                    // A 304 Not Modified answer is thrown by GetResponse as a ProtocolError and
                    // never reaches this line. A body without a Content-Length reports -1 and is
                    // read; only an empty one is skipped.
                    if (response.StatusCode == HttpStatusCode.OK &&
                        response.ContentLength != 0)
                    {
                        // Keeps the server's ETag for the next request's If-None-Match.
                        allChannelEtag = response.Headers["ETag"];

                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            // get the actual xml to be parsed
                            String xml = reader.ReadToEnd();

                            // load the actual xml
                            XmlDocument doc = new XmlDocument();
                            // Malformed XML throws XmlException, which the general catch logs; no
                            // retry follows.
                            doc.LoadXml(xml);

                            // if "ttl" is in tag; re-set the timer appropriately
                            XmlNode channelNode = doc.SelectSingleNode("/channels");
                            // If the root element is not channels, channelNode is null and this
                            // line throws; the general catch logs that error.
                            XmlAttribute ttlAttribute = channelNode.Attributes["ttl"];
                            if (ttlAttribute != null)
                            {
                                // ttl is in seconds; for example ttl="600" gives 600000 ms, or 10
                                // minutes. On the first call only the field is set and the timer
                                // is left alone; later a different value reschedules the timer
                                // through the property. A non-numeric ttl makes int.Parse throw,
                                // and the general catch logs it.
                                int tllSecond = int.Parse(ttlAttribute.Value) * 1000;
                                if (initPollTime)
                                {
                                     this.allChannelPollTime = tllSecond;
                                }
                                else if (tllSecond != this.allChannelPollTime)
                                {
                                    this.AllChannelPollTime = tllSecond;
                                }
                            }

                            // load all channels in the response to a hash table
                            // so that it can be used to determine whether a webpage
                            // is registered to the all channel list
                            XmlNodeList channelList = doc.SelectNodes("/channels/channel");
                            // The whole rebuild runs under the lock, so SetAllowedChannels never
                            // reads a half-filled table.
                            lock (allChannels.SyncRoot)
                            {
                                allChannels.Clear();
                                foreach (XmlNode node in channelList)
                                {
                                    ProgramChannel c;
                                    try
                                    {
                                        // A channel element that FromXml rejects is logged and
                                        // skipped; the rest of the list is still processed.
                                        c = ProgramChannel.FromXml(node.OuterXml);
                                    }
                                    catch (Exception ex)
                                    {
                                        log.Error(ex);
                                        continue;
                                    }

                                    // The ETag is blanked so that UpdateChannel, which copies only
                                    // a non-empty ETag, keeps the stored one. EpgUrl stays empty
                                    // unless an epgUrl child exists, and InnerXml keeps escaped
                                    // characters as entity text.
                                    c.ETag = string.Empty;

                                    c.EpgUrl = string.Empty;
                                    XmlNode epgNode = node.SelectSingleNode("epgUrl");
                                    if (epgNode != null)
                                    {
                                        c.EpgUrl = epgNode.InnerXml;
                                    }

                                    // A channel is updated only when its row exists in the
                                    // database and it is also loaded in channels. Every other
                                    // case, including a stored but unloaded channel, goes to
                                    // DBAddChannel.
                                    string sql = "SELECT [channelId] FROM [Channel] WHERE [channelId]='" +
                                        SqlEscape(c.ChannelId) + "' LIMIT 1;";
                                    DataSet result = db.ExecuteDataSet(sql);
                                    ProgramChannel channel =
                                        (ProgramChannel)channels[c.ChannelId];
                                    if (result.Tables.Count > 0 && 
                                        result.Tables[0].Rows.Count > 0 &&
                                        channel != null)
                                    {
                                        UpdateChannel(channel, c);
                                    }
                                    else
                                    {
                                        DBAddChannel(c);
                                    }
                                    try
                                    {
                                        // Hashtable.Add throws on a repeated channel id; the empty
                                        // catch keeps the first occurrence.
                                        allChannels.Add(c.ChannelId, c);
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    response.Close();
                }
                catch (WebException ex)
                {
                    // Transient network statuses retry. Every other WebException ends the call
                    // after logging at a level chosen by its status.
                    switch (ex.Status)
                    {
                        case WebExceptionStatus.ConnectFailure:
                        case WebExceptionStatus.ReceiveFailure:
                        case WebExceptionStatus.SendFailure:
                        case WebExceptionStatus.Timeout:
                            --cRetry;
                            continue;
                        case WebExceptionStatus.Success:
                            log.Debug("Exception occur while sending all channels request.", ex);
                            return;
                        case WebExceptionStatus.ProtocolError:
                            // GetResponse raises 304 Not Modified as a ProtocolError, and it is
                            // told apart from other protocol errors only by "304" appearing in the
                            // message text.
                            if (ex.Message.IndexOf("304") >= 0)
                                log.Debug(url + " was not modified.");
                            else
                                log.Error(url, ex);
                            return;
                        default:
                            log.Error("Error occur while sending all channels request.", ex);
                            return;
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error occur while sending all channels request.", ex);
                }

                // Reached after a successful pass or a non-web exception, so only the network
                // cases in the switch ever loop again.
                break;
            }
        }        

        // only get channels with id which is in the streams list
        public void SetAllowedFeeds(ClientUserStream[] streams)
        {
            lock (channels.SyncRoot)
            {
                ArrayList newChannelIds = new ArrayList();
                foreach (ClientUserStream s in streams)
                {
                    // Ids are compared as id.ToString(), and repeated stream ids are kept once.
                    if (!newChannelIds.Contains(s.id.ToString()))
                        newChannelIds.Add(s.id.ToString());
                }

                // check if we need to delete existing channels
                ArrayList deleteChannels = new ArrayList();
                // Removals are collected first and applied after the loop, because removing from
                // channels while enumerating Values would throw.
                foreach (object ch in Channels.Values)
                {
                    ProgramChannel pgChannel = (ProgramChannel)ch;
                    if (pgChannel.IsFeed)
                    {
                        if (!newChannelIds.Contains(pgChannel.ChannelId))
                            deleteChannels.Add(pgChannel);
                    }
                }
                foreach (object ch in deleteChannels)
                {
                    ProgramChannel pgChannel = (ProgramChannel)ch;
                    RemoveChannel(pgChannel);
                }

                // check if we got new channels
                ArrayList addChannels = new ArrayList();
                foreach (ClientUserStream s in streams)
                {
                    // A stream whose id already belongs to any loaded channel, feed or not, is
                    // skipped. A repeated id is queued twice, and its second AddChannel hits the
                    // existing key inside AddChannel's catch.
                    if (!Channels.Contains(s.id.ToString()))
                    {
                        ProgramChannel pgChannel = new ProgramChannel();
                        pgChannel.ChannelId = s.id.ToString();
                        pgChannel.ShortName = s.name;
                        pgChannel.serverUrl = s.uri;
                        pgChannel.ChannelType = "FEED";
                        pgChannel.HasEpg = false;

                        pgChannel.Description = s.description;
                        pgChannel.Logo = s.logo_url;

                        addChannels.Add(pgChannel);
                    }
                } 
                foreach (object ch in addChannels)
                {
                    ProgramChannel pgChannel = (ProgramChannel)ch;
                    AddChannel(pgChannel);
                }
            }
        }

        // add or update the allowed channels and remove the channels
        // that are no longer in the list
        public void SetAllowedChannels(string channelList)
        {
            // if all is allowed, enable all EPG in the EPG table
            string sql;
            if (channelList == "*")
            {
                sql = "UPDATE [Channel] SET [enabled]=1;";
                db.Execute(sql);
                Reload();               
            }
            else
            {
                // Each piece is trimmed, so " a, b " gives "a" and "b". An empty string gives one
                // empty id, which removes every non-feed channel.
                string[] allowedChannel = channelList.Split(new char[] { ','  });
                StringBuilder strChannelList = new StringBuilder();

                ArrayList keepedChannels = new ArrayList();
                ArrayList deleteChannels = new ArrayList();
                bool updateChannel = false;

                for (int i = 0; i < allowedChannel.Length; i++)
                {
                    allowedChannel[i] = allowedChannel[i].Trim();
                    ProgramChannel newChannel = null;
                    lock (allChannels.SyncRoot)
                    {
                        // Null when the id was not in the last channel list response.
                        newChannel = (ProgramChannel)allChannels[allowedChannel[i]];
                    }
                    ProgramChannel currentChannel = null;
                    
                    // Builds the SQL IN list; "a,b" becomes 'a','b', after the trailing comma is
                    // dropped at the Remove below.
                    strChannelList.Append("'" + SqlEscape(allowedChannel[i]) + "',");

                    lock (channels.SyncRoot)            
                    {
                        // Adds the channel only in memory. GetAllChannels has already written its
                        // database row.
                        if (newChannel != null && !channels.ContainsKey(allowedChannel[i]))
                        {
                            this.AddChannel(newChannel);
                            updateChannel = true;
                        }
                        else
                        {
                            // An id that is already loaded but not in allChannels is left as it
                            // is, and it still counts as kept.
                            currentChannel = (ProgramChannel)channels[allowedChannel[i]];

                            // ProgramChannel.Equals decides whether the cached copy differs enough
                            // to update the loaded channel in place.
                            if (newChannel != null && currentChannel != null && 
                                !newChannel.Equals(currentChannel))
                            {
                                this.UpdateChannel(currentChannel, newChannel);
                                updateChannel = true;                                
                            }
                        }
                    }

                    // Every listed id is kept, whether or not a channel with that id exists.
                    keepedChannels.Add(allowedChannel[i]);
                }

                if (strChannelList.Length > 0)
                {
                    strChannelList.Remove(strChannelList.Length - 1, 1);
                }
                
                if (allowedChannel.Length > 0)
                {
                    lock (channels.SyncRoot)
                    {
                        // Feed channels are exempt here because SetAllowedFeeds manages them.
                        // Deletions run after this enumeration so Keys is not changed while it is
                        // being read.
                        foreach (string id in channels.Keys)
                        {
                            if (!keepedChannels.Contains(id) && 
                                !((ProgramChannel)channels[id]).IsFeed)
                            {
                                ProgramChannel deletedChannel = 
                                    (ProgramChannel)channels[id];
                                if (!deleteChannels.Contains(deletedChannel))
                                    deleteChannels.Add(deletedChannel);
                                updateChannel = true;
                            }
                        }

                        foreach (ProgramChannel deletedChannel in deleteChannels)
                        {
                            RemoveChannel(deletedChannel);
                        }
                    }
                }

                // if there is channel updated, update the database
                if (updateChannel)
                {
                    // Disables every row and then enables the listed ids with a second statement;
                    // if nothing changed, the stored flags are left untouched.
                    sql = "UPDATE [Channel] SET [enabled]=0;";
                    db.Execute(sql);

                    sql = "UPDATE [Channel] SET [enabled]=1 WHERE channelId in (" +
                        strChannelList.ToString() + ");";
                    db.Execute(sql);
                }
            }
        }
        // start the epg timer
        public void StartUpdateTimer()
        {
            // A due time of 0 makes the first check run at once; later checks come every 1000 ms
            // on thread-pool threads.
            TimerCallback cb = new TimerCallback(UpdateChannelCurrentProgram);
            UpdateTimer = new Timer(cb, this, 0, 1000);
        }
        // update the channels which current programme has changed
        // so that the observer can pick it up
        public void UpdateChannelCurrentProgram(object State)
        {
            try
            {
                for (int i = Channels.Values.Count - 1; i >= 0; i--)
                {
                    ProgramChannel c = 
                        (ProgramChannel)channels.GetByIndex(i);
                    if (c.HasCurrentProgramChanged())
                    {
                        // call the observers
                        foreach (IProgramChannelManagerObserver x in observers)
                        {
                            x.OnChannelCurrentProgramChanged(c.ChannelId);
                        }
                        JsUpdateChannel(c);
                    }
                }
            }
            catch (Exception e)
            {
                Application.GetApplication().Log.Error(e.Message);
            }
        }
        #region ObserverInterface
        /// <summary>
        /// Null observers and ones already in the list, compared with Contains, are ignored.
        /// </summary>
        public void AddObserver(IProgramChannelManagerObserver observer)
        {
            if (observer != null && !observers.Contains(observer))
            {
                observers.Add(observer);
			}
		}
        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public ArrayList Observers
        {
            get
            {
                return observers;
            }
        }
        #endregion ObserverInterface

        /// <summary>
        /// Returns the live SortedList; callers that enumerate it should lock SyncRoot as the
        /// members here do.
        /// </summary>
        public SortedList Channels
        {
            get
            {
                return channels;
            }
        }
        /// <summary>
        /// Snapshot in key order, taken under the lock, so callers can iterate it without holding
        /// the lock.
        /// </summary>
        public ProgramChannel[] CopyChannels()
        {
            ProgramChannel[] a = null;
            lock (channels.SyncRoot)
            {
                a = new ProgramChannel[channels.Count];
                channels.Values.CopyTo(a, 0);
            }
            return a;
        }
        public int NumChannels
        {
            get
            {
                int i = 0;
                lock (channels.SyncRoot)
                {
                    i = channels.Count;
                }
                return i;
            }
        }
        /// <summary>
        /// nChannel is a position in key order; a negative or too large value returns null instead
        /// of throwing.
        /// </summary>
        public ProgramChannel GetChannel(int nChannel)
        {
            ProgramChannel c = null;
            lock (channels.SyncRoot)
            {
                if (nChannel >= 0 && channels.Count > nChannel)
                {
                    c = (ProgramChannel)channels.GetByIndex(nChannel);
                }
            }
            return c;
        }
        /// <summary>
        /// Wraps around: with keys a, b and c, the channel after c is a. An id that is not loaded
        /// returns null.
        /// </summary>
        public ProgramChannel GetNextChannel(string ChannelId)
        {
            int index = -1;
            lock (channels.SyncRoot)
            {
                if (channels.ContainsKey(ChannelId))
                {
                    index = channels.IndexOfKey(ChannelId);
                }
            }
            if (index != -1)
            {
                if (index < channels.Count - 1)
                {
                    return (ProgramChannel)channels.GetByIndex(index + 1);
                }
                else
                {
                    return (ProgramChannel)channels.GetByIndex(0);
                }
            }
            else
                return null;
        }
        /// <summary>
        /// Wraps around: with keys a, b and c, the channel before a is c. An id that is not loaded
        /// returns null.
        /// </summary>
        public ProgramChannel GetPreviousChannel(string ChannelId)
        {
            int index = -1;
            lock (channels.SyncRoot)
            {
                if (channels.ContainsKey(ChannelId))
                {
                    index = channels.IndexOfKey(ChannelId);
                }
            }
            if (index != -1)
            {
                if (index > 0)
                {
                    return (ProgramChannel)channels.GetByIndex(index - 1);
                }
                else
                {
                    return (ProgramChannel)channels.GetByIndex(channels.Count - 1);
                }
            }
            else
                return null;
        }

        /// <summary>
        /// Remove the channels from the database which global importer
        /// did not send
        /// </summary>
        /// <param name="newChannelList">Contains all the EPG URLs 
        /// that is send by global importer</param>
        public void RemoveOldChannel(System.Collections.ArrayList newChannelList)
        {
            // Get epgUrl and channelId from database
            string sql = "SELECT epgUrl,channelId from Channel;";
            // Every row needs a non-null epgUrl that no other row shares. A DBNull value fails the
            // string cast, and a repeated URL makes Hashtable.Add throw.
            DataSet result = db.ExecuteDataSet(sql);
            // Put it into a hashtable
            Hashtable epgUrlList = new Hashtable();
            for (int i = 0; i < result.Tables[0].Rows.Count; i++)
            {
                epgUrlList.Add((string)result.Tables[0].Rows[i]["epgUrl"],
                    (string)result.Tables[0].Rows[i]["channelId"]);
            }

            // Each removal changes the Hashtable and invalidates its enumerator, so enumeration
            // restarts from the beginning. Kept URLs are simply checked again, so removing n
            // entries takes up to n+1 passes.
            IEnumerator e = epgUrlList.Keys.GetEnumerator();
            e.Reset();
            while (e.MoveNext())
            {
                string epgUrl = (string)e.Current;
                // Remove any channels in hashtable if not included in newChannelList
                if (!newChannelList.Contains(epgUrl))
                {
                    // Removes the channel from memory, observers and forms, then deletes its
                    // channel and programme rows.
                    string channelId = (string)epgUrlList[epgUrl];
                    // remove from observer
                    RemoveChannel(channelId);
                    // remove from database
                    DBRemoveChannel(channelId);

                    epgUrlList.Remove(epgUrl);
                    // create a new iterator for hash table
                    e = epgUrlList.Keys.GetEnumerator();
                    e.Reset();
                }
            }
        }

        /// <summary>
        /// Retrieve ETag from database base on epgUrl
        /// </summary>
        /// <param name="epgUrl">The EPG URL which ETag is desired</param>
        /// <returns></returns>
        public string GetChannelETag(string epgUrl)
        {
            // Returns the ETag of the first row with this epgUrl. DBNull and a missing row both
            // give an empty string. A result without any table makes Tables[0] throw.
            string sql = "SELECT eTag from Channel where epgUrl='" + SqlEscape(epgUrl) + "';";
            DataSet result = db.ExecuteDataSet(sql);
            if (result.Tables[0].Rows.Count > 0)
            {
                return (string)((result.Tables[0].Rows[0]["eTag"] == DBNull.Value) ?
                    String.Empty : result.Tables[0].Rows[0]["eTag"]);
            }

            return string.Empty;
        }
        /// <summary>
        /// Not checked against channels; DefaultChannel validates it when read.
        /// </summary>
        public string DefaultChannelId
        {
            get
            {
                return defaultChannelId;
            }
            set
            {
                defaultChannelId = value;
            }
        }
        /// <summary>
        /// Returns the channel named by defaultChannelId when it is loaded, otherwise the first
        /// channel in key order. For example, an id "x" that is not loaded falls back to the lowest
        /// key, and an empty list gives null.
        /// </summary>
        public ProgramChannel DefaultChannel
        {
            get
            {
                if (defaultChannelId != null && defaultChannelId != "")
                {
                    lock (channels.SyncRoot)
                    {
                        if (channels.ContainsKey(defaultChannelId))
                        {
                            return (ProgramChannel)channels[defaultChannelId];
                        }
                    }
                }
                IEnumerator i;
                lock (channels.SyncRoot)
                {
                    i = channels.Values.GetEnumerator();
                    i.Reset();
                    if (i.MoveNext())
                    {
                        return (ProgramChannel)i.Current;
                    }
                }

                return null;
            }
        }
        /// <summary>
        /// Adds the channel in memory only; DBAddChannel writes the row. A duplicate id makes
        /// SortedList.Add throw, which is written to Debug output before the observers are told.
        /// The forms are still sent the channel, and its programmes are still reloaded.
        /// </summary>
        public void AddChannel(ProgramChannel channel)
        {
            try
            {
                log.Debug("Adding channel " + channel.ChannelId);
                lock (channels.SyncRoot)
                {
                    channels.Add(channel.ChannelId, channel);
                }
                foreach (IProgramChannelManagerObserver x in observers)
                {
                    x.OnNewChannel(channel);
                }
            }
            catch (Exception ex)
            {
                Debug.Write(ex.ToString());
            }

            // Registers the channel object with every open form's script engine.
            JsExportChannel(channel);

            channel.LoadPrograms(db);
        }
        // adding a new channel to the database
        public void DBAddChannel(ProgramChannel channel)
        {
            log.Debug("Inserting channel " + channel.ChannelId + " to database.");
            db.InsertItem(channel);
            System.Collections.Generic.List<ProgramItem> programs = channel.Programs;
            foreach (ProgramItem program in programs)
            {
                db.InsertItem(program);
            }
        }
        public void RemoveChannel(ProgramChannel channel)
        {
            RemoveChannel(channel.ChannelId);
        }
        /// <summary>
        /// Remove channel from observers and web page
        /// </summary>
        /// <param name="channelId"></param>
        public void RemoveChannel(string channelId)
        {
            try
            {
                log.Debug("Removing channel " + channelId);
                lock (channels.SyncRoot)
                {
                    channels.Remove(channelId);
                }
                foreach (IProgramChannelManagerObserver x in observers)
                {
                    x.OnRemoveChannel(channelId);
                }
            }
            catch { }

            JsRemoveChannel(channelId);
        }
        /// <summary>
        /// Remove channel from database
        /// </summary>
        /// <param name="channelId"></param>
        private void DBRemoveChannel(string channelId)
        {
            log.Debug("Deleting channel " + channelId + " from database.");
            string sql = "DELETE FROM Channel where channelId='" + SqlEscape(channelId) + "';";
            db.Execute(sql);
            sql = "DELETE FROM Program WHERE channelId='" + SqlEscape(channelId) + "';";
            db.Execute(sql);
        }
        /// <summary>
        /// Removes every loaded channel from memory and tells the observers, catching failures
        /// channel by channel. Nothing is added back, and forms and the database are left
        /// untouched.
        /// </summary>
        public void TestAddRemoveChannel()
        {
            ProgramChannel[] chs = new ProgramChannel[channels.Count];
            channels.Values.CopyTo(chs, 0);

            for (int i = 0; i < chs.Length; i++)
            {
                ProgramChannel c = chs[i];
                try
				{
                    lock (channels.SyncRoot)
                    {
                        channels.Remove(c.ChannelId);
                    }
                    foreach (IProgramChannelManagerObserver x in observers)
                    {
                        x.OnRemoveChannel(c.ChannelId);
                    }
				}
                catch (Exception e)
                {
                    Application.GetApplication().Log.Debug(e.Message, e);
                }
            }
        }
        /// <summary>
        /// Update epg for the channel specified
        /// </summary>
        /// <param name="channel">Channel for which the programs are being updated</param>
        /// <param name="newPrograms">contains the list of new programs that has been fetched</param>
        public void UpdateProgram(ProgramChannel channel, System.Collections.Generic.IList<ProgramItem> newPrograms)
        {            
            // It is possible that epg service returns an empty epg list
            if (newPrograms.Count <= 0) return;
            
            // Replaces every stored programme of the channel with the new list, then reloads the
            // channel from the database and tells the forms. Observers are not notified here.
            string sql = "DELETE FROM Program WHERE channelId='" + SqlEscape(channel.ChannelId) + "';";
            db.Execute(sql);

            foreach (ProgramItem p in newPrograms)
            {
                db.InsertItem(p);
            }

            // Reload from database
            channel.LoadPrograms(db);
            JsUpdateChannel(channel);
        }
        /// <summary>
        /// Update an existing channel information
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="newChannel"></param>
        public void UpdateChannel(ProgramChannel channel, ProgramChannel newChannel)
        {
            log.Debug("Updating channel " + channel.ChannelId);
            if (!newChannel.ETag.Equals(string.Empty))
            {
                channel.ETag = newChannel.ETag;
            }
            if (!newChannel.EpgUrl.Equals(string.Empty))
            {
                channel.EpgUrl = newChannel.EpgUrl;
            }

            channel.ShortName = newChannel.ShortName;
            channel.LongName = newChannel.LongName;
            channel.Description = newChannel.Description;
            channel.Language = newChannel.Language;
            channel.Link = newChannel.Link;
            channel.LinkText = newChannel.LinkText;
            channel.Logo = newChannel.Logo;

            channel.Provider = newChannel.Provider;
            channel.Group = newChannel.Group;
            channel.Quality = newChannel.Quality;
            channel.GeoRestriction = newChannel.GeoRestriction;
            channel.serverUrl = newChannel.serverUrl;

            channel.VideoThumbnail = newChannel.VideoThumbnail;

            channel.Status = newChannel.Status;
            channel.StatusMsg = newChannel.StatusMsg;

            channel.TreeBuilderUrl = newChannel.TreeBuilderUrl;
            channel.ChannelIdentUrl = newChannel.ChannelIdentUrl;
            channel.ChannelType = newChannel.ChannelType;
            channel.RadioBackgroundUrl = newChannel.RadioBackgroundUrl;
            channel.CDNUrl = newChannel.CDNUrl;

            channel.Exponent = newChannel.Exponent;
            channel.PoolServerUrl = newChannel.PoolServerUrl;
            channel.HasEpg = newChannel.HasEpg;

            if (!string.Empty.Equals(newChannel.MediaProfile) &&
                string.Compare(newChannel.MediaProfile, "<mediaProfile></mediaProfile>", true) != 0)
                channel.MediaProfile = newChannel.MediaProfile;

            db.UpdateItem(channel);
        }
        /// <summary>
        /// Update an existing channel by a new channel
        /// </summary>
        /// <param name="channel"></param>
        public void UpdateChannel(ProgramChannel channel)
        {
            log.Debug("Updating channel " + channel.ChannelId);
            ProgramChannel c = null;
            lock (channels.SyncRoot)
            {
                c = (ProgramChannel)channels[channel.ChannelId];
            }

            if (c != null)
            {
                // First, remove all the programs
                string sql = "DELETE FROM Program WHERE channelId='" + SqlEscape(c.ChannelId) + "';";
                db.Execute(sql);
                
                if (!channel.ETag.Equals(string.Empty))
                {
                    c.ETag = channel.ETag;
                }
                if (!channel.EpgUrl.Equals(string.Empty))
                {
                    c.EpgUrl = channel.EpgUrl;
                }

                c.ShortName = channel.ShortName;
                c.LongName = channel.LongName;

                c.Description = channel.Description;
                c.Language = channel.Language;
                c.Link = channel.Link;
                c.LinkText = channel.LinkText;
                c.Logo = channel.Logo;

                c.Provider = channel.Provider;
                c.Group = channel.Group;
                c.Quality = channel.Quality;
                c.GeoRestriction = channel.GeoRestriction;
                c.serverUrl = channel.serverUrl;

                c.VideoThumbnail = channel.VideoThumbnail;

                c.Status = channel.Status;
                c.StatusMsg = channel.StatusMsg;

                c.TreeBuilderUrl = channel.TreeBuilderUrl;
                c.ChannelIdentUrl = channel.ChannelIdentUrl;
                c.ChannelType = channel.ChannelType;
                c.RadioBackgroundUrl = channel.RadioBackgroundUrl;
                c.CDNUrl = channel.CDNUrl;

                c.Exponent = channel.Exponent;
                c.PoolServerUrl = channel.PoolServerUrl;
                c.HasEpg = channel.HasEpg;

                if (!string.Empty.Equals(channel.MediaProfile) &&
                    string.Compare(channel.MediaProfile, "<mediaProfile></mediaProfile>", true) != 0)
                    c.MediaProfile = channel.MediaProfile;

                // The new programmes are inserted after the earlier delete, so the final set is
                // exactly channel.Programs.
                System.Collections.Generic.List<ProgramItem> programs = channel.Programs;
                foreach (ProgramItem program in programs)
                {
                    db.InsertItem(program);
                }

                db.UpdateItem(c);
                c.LoadPrograms(db);
            }
            else
            {
                DBAddChannel(channel);
                AddChannel(channel);
            }
            JsUpdateChannel(channel);
        }

        private static string JsStringLiteral(string value)
        {
            StringBuilder sb = new StringBuilder("'");
            if (value != null)
            {
                foreach (char ch in value)
                {
                    if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == '.' || ch == ' ')
                        sb.Append(ch);
                    else
                        sb.AppendFormat("\\u{0:x4}", (int)ch);
                }
            }
            sb.Append("'");
            return sb.ToString();
        }
        /// <summary>
        /// Calls removeProgramChannel on every registered form with the escaped id.
        /// </summary>
        private void JsRemoveChannel(string channelName)
        {
            foreach (IJsProxy i in forms)
            {
                i.JsExec("removeProgramChannel", JsStringLiteral(channelName));
            }
        }
        /// <summary>
        /// Calls channelEPGChanged on every registered form so the page refreshes that channel.
        /// </summary>
        private void JsUpdateChannel(ProgramChannel channel)
        {
            foreach (IJsProxy i in forms)
            {
                i.JsExec("channelEPGChanged", JsStringLiteral(channel.ChannelId));
            }
        }
        private void JsExportChannel(ProgramChannel channel)
        {
            foreach (IJsProxy i in forms)
            {
                // The name is passed already quoted as a script string literal.
                i.JsRegisterCOMObject("'ProgramChannel'", channel);
            }
        }
        #region IFormUIObserver
        /// <summary>
        /// Registers this manager and every loaded channel with the form's script engine, then adds
        /// the form to forms so that later changes reach it. A sender that is not an IJsProxy
        /// becomes null and throws at the first call. A form reported ready twice is listed twice
        /// and receives each call twice.
        /// </summary>
        public void OnFormReady(object sender, object state)
        {
            IJsProxy i = sender as IJsProxy;
            i.JsRegisterCOMObject("'ProgramChannelManager'", this);
            // Export to JS
            lock (channels.SyncRoot)
            {                
                foreach (ProgramChannel c in channels.Values)
                {
                    i.JsRegisterCOMObject("'ProgramChannel'", c);
                }
            }            
            forms.Add(i);
        }
        /// <summary>
        /// Removes one occurrence of the form; a sender that is not an IJsProxy becomes null, and
        /// removing it does nothing.
        /// </summary>
        public void OnFormClosed(object sender, object state)
        {
            IJsProxy i = sender as IJsProxy;
            forms.Remove(i);
        }
        public void OnFormZoomed(object sender, object state)
        {
        }
        public void OnFormMuteChanged(object sender, object state)
        {
        }
        /// <summary>
        /// EPG polling runs only while the form is shown; OnFormHidden stops it again.
        /// </summary>
        public void OnFormShown(object sender, object state)
        {
            Application.GetApplication().StartEPGPolling();
        }
        public void OnFormHidden(object sender, object state)
        {
            Application.GetApplication().StopEPGPolling();
        }
        public void OnFormWindowStateChanged(object sender, object state)
        {
        }
        public void OnFormSilverlightReady(object sender, object state)
        {
        }
        #endregion IFormUIObserver
        /// <summary>
        /// Looks for a file with the damaged file's name relative to the current working directory.
        /// For example, &lt;appdata&gt;\programs.db looks for programs.db there. If it is found,
        /// the damaged copy is overwritten; otherwise nothing happens and nothing is logged.
        /// </summary>
        private void HandleOnDatabaseImageMalformed(string databasePath)
        {
            string sourceDb = Path.GetFileName(databasePath);
            if(File.Exists(sourceDb))
            {
                File.Copy(sourceDb, databasePath, true);
                log.Debug("Handle database image malformed. Copy file " +
                    sourceDb + " to " + databasePath);
            }
        }
	}
}
