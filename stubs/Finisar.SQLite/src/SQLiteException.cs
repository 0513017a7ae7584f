// Stub of Finisar.SQLite's SQLiteException, carrying the error code of a Mono.Data.Sqlite failure.
using System;
using Mono.Data.Sqlite;

namespace Finisar.SQLite
{
	public class SQLiteException : Exception
	{
		private int exceptionCode;

		public SQLiteException(int exceptionCode, string message) : base(message)
		{
			this.exceptionCode = exceptionCode;
		}

		/// <summary>
		/// SQLite's primary result code, e.g. 19 for a constraint violation, 11 for a malformed image.
		/// </summary>
		public int ExceptionCode
		{
			get { return exceptionCode; }
		}

		/// <summary>
		/// Records the code of a Mono.Data.Sqlite failure as the connection's LastError and wraps it.
		/// </summary>
		internal static SQLiteException From(SQLiteConnection connection, SqliteException e)
		{
			connection.LastError = (int)e.ErrorCode & 0xFF;
			return new SQLiteException(connection.LastError, e.Message);
		}
	}
}
