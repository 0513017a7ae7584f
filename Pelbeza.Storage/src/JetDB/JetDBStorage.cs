/*
 * Stores and queries StorageItem data in a Jet database file over OLE DB. Load opens a pool of
 * write connections and a fixed pool of read connections, each kept in its own MsgQueue. Execute,
 * CreateTableFromItem, InsertItem and UpdateItem take a connection from the write queue through
 * JetDBConnectionHelper, while ExecuteDataSet takes one from the read queue. Load must succeed
 * before any other call uses the queues. The query and write methods log exceptions instead of
 * throwing them, and Dispose disposes whatever connections remain in both queues.
 */
using System;
using System.Data;
using System.Reflection;
using System.Data.OleDb;

using log4net;

using Pelbeza.Sys;

namespace Pelbeza.Storage.JetDB
{
	public class JetDBStorage : ISqlStorage, IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// The {0} placeholder is filled with the storage path by string.Format in Load.
		/// </summary>
		private const string defaultConnectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0};";

		public const int defaultNumberOfConnections = 1;

		public const int defaultNumberOfReadConnections = 4;

		/// <summary>
		/// InsertItem compares OleDbException.ErrorCode with this value to decide whether to retry
		/// the item as an update.
		/// </summary>
		private const int CONSTRAINT_ERROR = unchecked((int)0x80004005);

		MsgQueue connectionQueue = new MsgQueue();

		MsgQueue readConnectionQueue = new MsgQueue();

		private string storagePath;

		public bool Load(string storagePath)
		{
			return Load(storagePath, defaultNumberOfConnections);
		}

		/// <summary>
		/// Returns false only when no write connection opened. Failed read connections are only
		/// logged, so a true result can still leave the read queue short or empty. For example,
		/// with numberOfConnections = 3 and one success, the result is true with one write
		/// connection. storagePath is set only on success.
		/// </summary>
		public bool Load(string storagePath, int numberOfConnections)
		{
			int nConnectionsLoaded = 0;
			for (int i = 0; i < numberOfConnections ; i ++)
				try
				{
					
					OleDbConnection conn = new OleDbConnection();
					conn.ConnectionString = string.Format(defaultConnectionString,storagePath);
					conn.Open();
					
					connectionQueue.Enqueue(conn);
					
					nConnectionsLoaded ++;
				}
				catch (Exception e)
				{
					log.Error("Error while loading database " + storagePath,e);
				}

			if (nConnectionsLoaded == 0)
				return false;

			// The read pool size is always defaultNumberOfReadConnections (4), whatever
			// numberOfConnections is.
			for (int i = 0 ; i < defaultNumberOfReadConnections ; i ++)
				try
				{	
					OleDbConnection conn = new OleDbConnection();
					conn.ConnectionString = string.Format(defaultConnectionString,storagePath);
					conn.Open();
					
					readConnectionQueue.Enqueue(conn);
				}
				catch (Exception e)
				{
					log.Error("Error while loading database " + storagePath,e);
				}
			
			this.storagePath = storagePath;

			return true;
		}

		public void Execute(string command)
		{
			try
			{
				using (JetDBConnectionHelper connHandle = new JetDBConnectionHelper(connectionQueue))
				{
					using (OleDbCommand localCommand = connHandle.Connection.CreateCommand())
					{
						localCommand.CommandText = command;

						localCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception e)
			{
				log.Error("Error while executing command \"" + command + "\"",e);
			}
		}

		/// <summary>
		/// On any error the DataSet is still returned, empty or partly filled, so callers cannot
		/// tell a failure from an empty result.
		/// </summary>
		public DataSet ExecuteDataSet(string command)
		{
			DataSet dataSet = new DataSet();

			try
			{
				using (JetDBConnectionHelper connHandle = new JetDBConnectionHelper(readConnectionQueue))
				{
					using (OleDbCommand localCommand = connHandle.Connection.CreateCommand())
					{
						
						localCommand.CommandText = command;
						
						using (OleDbDataAdapter localdataAdapter = new OleDbDataAdapter(localCommand))
						{
							localdataAdapter.Fill(dataSet);
						}
					}
				}
			}
			catch (Exception e)
			{
				log.Error("Error while executing dataset \"" + command + "\"",e);
			}

			return dataSet;
		}

		/// <summary>
		/// The index is built after the table on the same connection. If table creation throws, the
		/// index statement is never run.
		/// </summary>
		public void CreateTableFromItem(StorageItem item)
		{
			try
			{				
				using (JetDBConnectionHelper connHandle = new JetDBConnectionHelper(connectionQueue))
				{
					using (OleDbCommand localCommand = connHandle.Connection.CreateCommand())
					{
						localCommand.CommandText = SQLCommandHelper.CreateTableSQL(item);
						localCommand.ExecuteNonQuery();
					}
					using (OleDbCommand localCommand = connHandle.Connection.CreateCommand())
					{
						localCommand.CommandText = SQLCommandHelper.CreateIndexSQL(item);
						localCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception e)
			{
				log.Error(e);
			}
		}

		/// <summary>
		/// The SQL helper adds its parameters to the command's collection as OleDbParameter
		/// instances. If it throws, cmd stays empty in the logged message.
		/// </summary>
		public void InsertItem(StorageItem item)
		{
			string cmd = string.Empty;
			try
			{
				using (JetDBConnectionHelper connHandle = new JetDBConnectionHelper(connectionQueue))
				{
					using (OleDbCommand localCommand = connHandle.Connection.CreateCommand())
					{
						cmd = SQLCommandHelper.InsertItemTableSQL(item, localCommand.Parameters, typeof(OleDbParameter));
						localCommand.CommandText = cmd;
						localCommand.ExecuteNonQuery();
					}
										
				}
			}
			catch (OleDbException oleDBE)
			{
				// Constraint error
				log.Error(oleDBE);
				// An OleDbException with the constraint code makes the insert fall back to
				// UpdateItem. The write connection has already been released by the using block,
				// so UpdateItem can take one again. Other OleDb errors are only logged.
				if (oleDBE.ErrorCode == CONSTRAINT_ERROR)
				{
					UpdateItem(item);
					return;
				}
			}
			catch (Exception e)
			{
				log.Error("Error while executing insert \"" + cmd + "\"",e);
			}
		}

		public void UpdateItem(StorageItem item)
		{
			string cmd = string.Empty;
			try
			{
				using (JetDBConnectionHelper connHandle = new JetDBConnectionHelper(connectionQueue))
				{
					using (OleDbCommand localCommand = connHandle.Connection.CreateCommand())
					{
						cmd = SQLCommandHelper.UpdateItemTableSQL(item, localCommand.Parameters, typeof(OleDbParameter));
						localCommand.CommandText = cmd;
						localCommand.ExecuteNonQuery();
					}				
				}
			}
			catch (Exception e)
			{
				log.Error("Error while executing update \"" + cmd + "\"",e);
			}
		}


		/// <summary>
		/// Does nothing for this engine.
		/// </summary>
		public void Vacumm()
		{}
		
		public string DBEngine
		{
			get { return "MSJetDB"; }
		}

		public string StoragePath
		{
			get { return storagePath; }
		}

		/// <summary>
		/// Only connections currently sitting in the queues are disposed.
		/// </summary>
		public void Dispose()
		{
			while (connectionQueue.Count > 0)
			{
				OleDbConnection conn = (OleDbConnection)connectionQueue.Dequeue();
				conn.Dispose();
			}

			while (readConnectionQueue.Count > 0)
			{
				OleDbConnection conn = (OleDbConnection)readConnectionQueue.Dequeue();
				conn.Dispose();
			}
		}
	}
}
