// Stub of Finisar.SQLite's SQLiteCommand (the members Pelbeza.Storage calls), handing on to
// Mono.Data.Sqlite's SqliteCommand.
using System;
using System.Data;
using Mono.Data.Sqlite;

namespace Finisar.SQLite
{
	public class SQLiteCommand : IDisposable
	{
		private SQLiteConnection connection;
		private SqliteCommand inner;
		private SQLiteParameterCollection parameters = new SQLiteParameterCollection();

		internal SQLiteCommand(SQLiteConnection connection)
		{
			this.connection = connection;
			this.inner = connection.Inner.CreateCommand();
		}

		public string CommandText
		{
			get { return inner.CommandText; }
			set { inner.CommandText = value; }
		}

		/// <summary>
		/// Takes SQLiteParameter objects; they are bound by name when the command runs.
		/// </summary>
		public IDataParameterCollection Parameters
		{
			get { return parameters; }
		}

		public int ExecuteNonQuery()
		{
			return Run(delegate(SqliteCommand cmd) { return cmd.ExecuteNonQuery(); });
		}

		/// <summary>
		/// Binds the parameters, runs the action and keeps the connection's LastError; a
		/// Mono.Data.Sqlite failure comes out as a SQLiteException with its code.
		/// </summary>
		internal T Run<T>(Func<SqliteCommand, T> action)
		{
			inner.Parameters.Clear();
			foreach (SQLiteParameter p in parameters)
			{
				SqliteParameter bound = new SqliteParameter(p.ParameterName, p.DbType);
				bound.Value = p.Value;
				inner.Parameters.Add(bound);
			}
			try
			{
				T result = action(inner);
				connection.LastError = 0;
				return result;
			}
			catch (SqliteException e)
			{
				throw SQLiteException.From(connection, e);
			}
		}

		public void Dispose()
		{
			inner.Dispose();
		}
	}
}
