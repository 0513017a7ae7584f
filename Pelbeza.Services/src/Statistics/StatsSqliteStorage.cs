/*
 * Stores statistics values per module in a single SQLite database, statistics.db under the user's
 * application data folder, that all instances share. CreateStorage opens it lazily under a lock
 * and creates the Statistics table if it is missing. Int and string values are written with
 * formatted SQL in which quotes are escaped. Object values are serialized with FastFormatter into
 * BinValue and go through the storage layer's InsertItem or UpdateItem. Timestamps come from the
 * NTP clock in UTC.
 */
using System;
using System.Data;
using System.IO;
using System.Runtime.Remoting.Messaging;

using Pelbeza.Storage;
using Pelbeza.Storage.SQLite;
using Pelbeza.StatisticsInterfaces;
using Pelbeza.Sys.FastSerializer;
using Pelbeza.Sys.Net;
using Pelbeza.Configuration;

namespace Pelbeza.Services.Statistics
{
    public class StatsSqliteStorage : IStatsStorage
    {
        public const string ISO8601DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        private string moduleName;
        /// <summary>
        /// Shared by all modules and set only by CreateStorage. Every other member uses it without
        /// null checks, so CreateStorage must run first.
        /// </summary>
        private static SQLiteStorage db = null;
        /// <summary>
        /// Guards only the creation of db. Queries and writes run outside the lock.
        /// </summary>
        private static Object lockObject = new Object();

        delegate void InsertItemDelegate(StatsSqliteLogItem item);
        delegate void UpdateItemDelegate(StatsSqliteLogItem item);

        InsertItemDelegate insertItem;
        UpdateItemDelegate updateItem;
        
        public static IStatsStorage CreateStorage(string moduleName)
        {
            lock (lockObject)
            {
                // The check runs inside the lock, so two threads calling at once open the database
                // a single time.
                if (db == null)
                {
                    db = new SQLiteStorage();
                    string dbPath = Path.Combine(AppConfig.GetConfig.CurrentUserAppDataDir, "statistics.db");
                    if (!Directory.Exists(Path.GetDirectoryName(dbPath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(dbPath));
                    }
                    db.Load(dbPath);
                    // Check wether the data table is created
                    string query = "SELECT [name] FROM sqlite_master where [type]='table' and [name]='Statistics'";
                    DataSet ds = db.ExecuteDataSet(query);
                    // An empty result, meaning no table named Statistics, leads to creating the
                    // table from the item's storage attributes.
                    if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                    {
                        // Create the table
                        StatsSqliteLogItem item = new StatsSqliteLogItem();
                        db.CreateTableFromItem(item);
                    }                    
                }
            }
            

            StatsSqliteStorage storage = new StatsSqliteStorage();
            storage.ModuleName = moduleName;
            storage.insertItem += new InsertItemDelegate(InsertItem);
            storage.updateItem += new UpdateItemDelegate(UpdateItem);

            return storage;
            
        }

        public static void InsertItem(StatsSqliteLogItem item)
        {
            db.InsertItem(item);
        }

        public static void UpdateItem(StatsSqliteLogItem item)
        {
            db.UpdateItem(item);
        }

        /// <summary>
        /// Expects AsyncState to be the delegate that began the call. EndInvoke completes it and
        /// rethrows any exception the call raised.
        /// </summary>
        public static void InsertCallback(IAsyncResult result)
        {
            InsertItemDelegate del = (InsertItemDelegate)result.AsyncState;
            del.EndInvoke(result);
        }

        public static void UpdateCallback(IAsyncResult result)
        {
            UpdateItemDelegate del = (UpdateItemDelegate)result.AsyncState;
            del.EndInvoke(result);
        }

        public static DataSet QueryValue(string queryStr)
        {
            return db.ExecuteDataSet(queryStr);
        }

        private StatsSqliteStorage()
        {
        }

        // Doubles single quotes so a value stays inside its SQL string literal
        private static string EscapeSql(string text)
        {
            // For example, O'Brien becomes O''Brien. A null stays null, and string.Format then
            // writes it as an empty string, so '' is stored rather than NULL.
            return text == null ? null : text.Replace("'", "''");
        }

        // Log value operation
        public void Insert(string valueName, int value)
        {
            // The int goes in unquoted. The timestamp format has no fractional seconds, so two
            // writes within one second share a timestamp.
            string sql = "INSERT INTO [Statistics] ([module],[valueName],[timestamp],[intValue]) VALUES('{0}','{1}','{2}',{3});";
            string query = string.Format(sql, EscapeSql(ModuleName), EscapeSql(valueName), NTPClockSingleton.Instance.Clock.UTC.ToString(ISO8601DateTimeFormat), value);
            db.Execute(query);
        }

        public void Insert(string valueName, string value)
        {
            string sql = "INSERT INTO [Statistics] ([module],[valueName],[timestamp],[strValue]) VALUES('{0}','{1}','{2}','{3}');";
            string query = string.Format(sql, EscapeSql(ModuleName), EscapeSql(valueName), NTPClockSingleton.Instance.Clock.UTC.ToString(ISO8601DateTimeFormat), EscapeSql(value));
            db.Execute(query);
        }

        public void Insert(string valueName, Object value)
        {
            StatsSqliteLogItem item = new StatsSqliteLogItem();
            item.ModuleName = ModuleName;
            item.ValueName = valueName;
            FastFormatter bf = new FastFormatter();
            MemoryStream ms = new MemoryStream();
            // The serialized bytes go to BinValue. The Timestamp stays a DateTime here instead of
            // the formatted string used by the SQL paths.
            bf.Serialize(ms, value);
            item.BinValue = ms.ToArray();
            item.Timestamp = NTPClockSingleton.Instance.Clock.UTC;

            InsertItem(item);
        }

        public void Update(string valueName, int value)
        {
            // UPDATE changes nothing when no row has this module and valueName, and it inserts
            // none. IsExists can tell which of Insert or Update to call.
            string sql = "UPDATE [Statistics] SET [intValue]={0},[timestamp]='{1}' WHERE [module]='{2}' and [valueName]='{3}';";
            string query = string.Format(sql, value, NTPClockSingleton.Instance.Clock.UTC.ToString(ISO8601DateTimeFormat), EscapeSql(ModuleName), EscapeSql(valueName));
            db.Execute(query);
        }

        public void Update(string valueName, string value)
        {
            string sql = "UPDATE [Statistics] SET [strValue]='{0}',[timestamp]='{1}' WHERE [module]='{2}' and [valueName]='{3}';";
            string query = string.Format(sql, EscapeSql(value), NTPClockSingleton.Instance.Clock.UTC.ToString(ISO8601DateTimeFormat), EscapeSql(ModuleName), EscapeSql(valueName));
            db.Execute(query);
        }

        public void Update(string valueName, Object value)
        {
            StatsSqliteLogItem item = new StatsSqliteLogItem();
            item.ModuleName = ModuleName;
            item.ValueName = valueName;
            FastFormatter bf = new FastFormatter();
            MemoryStream ms = new MemoryStream();
            bf.Serialize(ms, value);
            item.BinValue = ms.ToArray();
            item.Timestamp = NTPClockSingleton.Instance.Clock.UTC;

            UpdateItem(item);
        }

        public Boolean IsExists(string valueName)
        {
            string sql = "SELECT [module] FROM [Statistics] WHERE [module]='"+EscapeSql(ModuleName)+"' and [valueName]='"+EscapeSql(valueName)+"';";
            DataSet ds = QueryValue(sql);
            // True when at least one row holds this module and value name, duplicates included.
            if (ds.Tables[0].Rows.Count > 0) return true;
            else
                return false;
        }

        public DataSet QueryModule()
        {
            // Returns every row and column stored for this module.
            return db.ExecuteDataSet("SELECT * FROM Statistics WHERE module='" + EscapeSql(ModuleName) + "';");
        }
        // Properties
        public string ModuleName
        {
            get { return moduleName; }
            set { moduleName = value; }
        }

        
    }
}
