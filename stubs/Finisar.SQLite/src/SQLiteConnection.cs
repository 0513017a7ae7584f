// Stub of Finisar.SQLite's SQLiteConnection (the members Pelbeza.Storage calls), handing on to
// Mono.Data.Sqlite's SqliteConnection.
using System;
using System.Data;
using Mono.Data.Sqlite;

namespace Finisar.SQLite
{
	/// <summary>
	/// A connection to one database file. The Finisar connection string is kept as given; Mono's
	/// provider reads Data Source, Version and Synchronous from it and passes over the other keys.
	/// </summary>
	public class SQLiteConnection : IDisposable
	{
		private SqliteConnection inner = new SqliteConnection();
		private string connectionString;
		private int lastError;

		public string ConnectionString
		{
			get { return connectionString; }
			set
			{
				connectionString = value;
				inner.ConnectionString = value;
			}
		}

		public ConnectionState State
		{
			get { return inner.State; }
		}

		/// <summary>
		/// SQLite's primary result code of the last command run on this connection, 0 after a success.
		/// </summary>
		public int LastError
		{
			get { return lastError; }
			internal set { lastError = value; }
		}

		internal SqliteConnection Inner
		{
			get { return inner; }
		}

		public void Open()
		{
			try
			{
				inner.Open();
				lastError = 0;
			}
			catch (SqliteException e)
			{
				throw SQLiteException.From(this, e);
			}
		}

		public SQLiteCommand CreateCommand()
		{
			return new SQLiteCommand(this);
		}

		/// <summary>
		/// Rebuilds the database file to reclaim free pages.
		/// </summary>
		public void Vacuum()
		{
			using (SQLiteCommand cmd = CreateCommand())
			{
				cmd.CommandText = "VACUUM;";
				cmd.ExecuteNonQuery();
			}
		}

		public void Dispose()
		{
			inner.Dispose();
		}
	}
}
