namespace Pelbeza.Storage.SQLite
{
    using System;
    using System.Data;
    using System.Reflection;

    using Finisar.SQLite;

    using log4net;

    using Pelbeza.Sys;

    /// <summary>
    /// Keeps a queue of open connections, and each operation borrows one through
    /// SQLiteConnectionHelper. Every method except Vacumm catches and logs its errors instead of
    /// throwing, so callers get no failure signal.
    /// </summary>
    public class SQLiteStorage : ISqlStorage, IDisposable
    {
        /// <summary>
        /// {0} is the database path and {1} is the New flag, "True" or "False". Synchronous=Full
        /// makes SQLite wait for writes to reach disk before a commit returns.
        /// </summary>
        private const string defaultConnectionString="Data Source={0};New={1};Compress=False;Synchronous=Full;UTF8Encoding=False;Version=3";
        
        public const int defaultNumberOfConnections = 1;

        /// <summary>
        /// Mirrors SQLite's numeric result codes so they can be compared with
        /// SQLiteException.ExceptionCode.
        /// </summary>
        public enum SQLiteErrorCode
        {
            SQLITE_OK = 0,
            // Successful result
            /* beginning-of-error-codes */

            SQLITE_ERROR = 1,
            // SQL error or missing database 
            SQLITE_INTERNAL = 2,
            // An internal logic error in SQLite 
            SQLITE_PERM = 3,
            // Access permission denied 
            SQLITE_ABORT = 4,
            // Callback routine requested an abort 
            SQLITE_BUSY = 5,
            // The database file is locked 
            SQLITE_LOCKED = 6,
            // A table in the database is locked 
            SQLITE_NOMEM = 7,
            // A malloc() failed 
            SQLITE_READONLY = 8,
            // Attempt to write a readonly database 
            SQLITE_INTERRUPT = 9,
            // Operation terminated by sqlite_interrupt() 
            SQLITE_IOERR = 10,
            // Some kind of disk I/O error occurred 
            SQLITE_CORRUPT = 11,
            // The database disk image is malformed 
            SQLITE_NOTFOUND = 12,
            // (Internal Only) Table or record not found 
            SQLITE_FULL = 13,
            // Insertion failed because database is full 
            SQLITE_CANTOPEN = 14,
            // Unable to open the database file 
            SQLITE_PROTOCOL = 15,
            // Database lock protocol error 
            SQLITE_EMPTY = 16,
            // Database is empty 
            SQLITE_SCHEMA = 17,
            // The database schema changed 
            SQLITE_TOOBIG = 18,
            // Too much data for one row of a table 
            SQLITE_CONSTRAINT = 19,
            // Abort due to contraint violation 
            SQLITE_MISMATCH = 20,
            // Data type mismatch 
            SQLITE_MISUSE = 21,
            // Library used incorrectly 
            SQLITE_NOLFS = 22,
            // Uses OS features not supported on host 
            SQLITE_AUTH = 23,
            // Authorization denied 
            SQLITE_FORMAT = 24,
            // Auxiliary database format error 
            SQLITE_RANGE = 25,
            // 2nd parameter to sqlite_bind out of range 
            SQLITE_NOTADB = 26,					// File opened that is not a database file
            /* end-of-error-codes */

            SQLITE_ROW = 100,			// sqlite_step() has another row ready 
            /* sqlite_step() has finished executing */

            SQLITE_DONE = 101
        }

        public bool Load(string storagePath)
        {
            return Load(storagePath,defaultNumberOfConnections);
        }
        
        /// <summary>
        /// Opens up to numberOfConnections connections and logs each one that fails. Returns true
        /// if at least one opened. Zero or a negative count opens nothing and returns false.
        /// </summary>
        public bool Load(string storagePath, int numberOfConnections)
        {
            int numberLoaded=0;
            int i=0;
            while(i<numberOfConnections)
            {
                try
                {
                    // New is "True" only when no file exists at the path. The check runs again on
                    // every pass of the loop.
                    string newDB="True";
                    if(System.IO.File.Exists(storagePath))
                        newDB="False";
                        
                    SQLiteConnection connection=new SQLiteConnection();
                    connection.ConnectionString=string.Format(defaultConnectionString,storagePath,newDB);
                    connection.Open();
                                    
                    // A connection is queued only after Open succeeds, so the pool never holds an
                    // unopened connection.
                    connectionQueue.Enqueue(connection);
                    numberLoaded++;
                }
                catch (Exception e)
                {
                    log.Info("Error while loading database "+storagePath);            
                    log.Info(e);
                }
                i++;
            }

            // A partial pool, such as 1 of 3 opened, still counts as loaded. The path is stored
            // only in that case.
            if(numberLoaded==0)
                return false;
            else
            {
                this.storagePath=storagePath;
                return true;
            }
        }
        
        /// <summary>
        /// Execute a sql command
        /// </summary>
        /// <param name="command">sql command to execute</param>
        public void Execute(string command)
        {
            try
            {
                using (SQLiteConnectionHelper helper = new SQLiteConnectionHelper(connectionQueue))
                {
                    using (SQLiteCommand cmd = helper.Connection.CreateCommand())
                    {
                        cmd.CommandText = command;

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                log.Info("Error while executing command \"" + command+"\"");            
                log.Info(e);
            }
        }

        /// <summary>
        /// Execute a sql command that returns a <see cref="DataSet"/>
        /// </summary>
        /// <param name="command">sql sentence te execute</param>
        public DataSet ExecuteDataSet(string command)
        {
            // Returned even when the query fails, so the caller may get an empty or partly filled
            // DataSet.
            DataSet result = new DataSet();
            try
            {
                using (SQLiteConnectionHelper helper = new SQLiteConnectionHelper(connectionQueue))
                {
                    using (SQLiteCommand cmd = helper.Connection.CreateCommand())
                    {
                        cmd.CommandText = command;

                        using (SQLiteDataAdapter da = new SQLiteDataAdapter(cmd))
                        {
                            da.Fill(result);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Info("Error while executing dataset \"" + command + "\"");            
                log.Info(e);
            }
            return result;
        }
        
        /// <summary>
        /// Create a table asociated with an <see cref="Pelbeza.Storage.StorageItem"/>
        /// </summary>
        public void CreateTableFromItem(StorageItem item)
        {
            // Table and index use the same borrowed connection, and the table is created first. If
            // creating the table throws, the index is not attempted.
            try
            {
                using (SQLiteConnectionHelper helper = new SQLiteConnectionHelper(connectionQueue))
                {
                    using (SQLiteCommand cmd = helper.Connection.CreateCommand())
                    {
                        cmd.CommandText = SQLCommandHelper.CreateTableSQL(item);
                        cmd.ExecuteNonQuery();
                    }

                    using (SQLiteCommand cmd = helper.Connection.CreateCommand())
                    {
                        cmd.CommandText = SQLCommandHelper.CreateIndexSQL(item);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                log.Info(e);
            }
        }

        /// <summary>
        /// Inserts item generating his actual value into the table 
        /// </summary>
        public void InsertItem(StorageItem item)
        {
            try
            {
                using (SQLiteConnectionHelper helper = new SQLiteConnectionHelper(connectionQueue))
                {
                    using (SQLiteCommand cmd = helper.Connection.CreateCommand())
                    {
                        cmd.CommandText = SQLCommandHelper.InsertItemTableSQL(item, cmd.Parameters, typeof(SQLiteParameter));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SQLiteException e)
            {
                // If it is an error cause by trying to insert a row wich unique key constraint is beeing violated
                // we try to do an update instead of an insert
                if ((int)SQLiteErrorCode.SQLITE_CONSTRAINT == e.ExceptionCode)
                {
                    UpdateItem(item);
                    return;
                }
                // Other SQLite errors are logged at Error, while Execute and UpdateItem log at
                // Info.
                log.Error(e);
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }


        public void UpdateItem(StorageItem item)
        {
            try
            {
                using (SQLiteConnectionHelper helper = new SQLiteConnectionHelper(connectionQueue))
                {
                    using (SQLiteCommand cmd = helper.Connection.CreateCommand())
                    {
                        cmd.CommandText = SQLCommandHelper.UpdateItemTableSQL(item, cmd.Parameters, typeof(SQLiteParameter));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                log.Info(e);
            }
        }

        /// <summary>
        /// Perform VACUM operation in the database
        /// This operation optimises the database storage.
        /// </summary>
        public void Vacumm()
        {
			// There is no try here, so a vacuum failure reaches the caller, unlike the other
			// methods.
			using (SQLiteConnectionHelper helper = new SQLiteConnectionHelper(connectionQueue))
			{
				helper.Connection.Vacuum();
			}
        }
        #region ISqlStorage Members


        public string DBEngine
        {
            get
            {
                return "SQLite";
            }
        }

        public string StoragePath
        {
            get
            {
                return storagePath;
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // The count is read before the loop, so the loop ends after disposing the connections
            // queued at that moment.
            int count = connectionQueue.Count;
            for (int i = 0; i < count; i++)
            {
                SQLiteConnection connection = (SQLiteConnection)connectionQueue.Dequeue();
                connection.Dispose();
            }
        }

        #endregion

        /// <summary>
        /// Holds SQLiteConnection objects untyped, so each one is cast on dequeue.
        /// </summary>
        private MsgQueue connectionQueue=new MsgQueue();
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private string storagePath;
    }
}
