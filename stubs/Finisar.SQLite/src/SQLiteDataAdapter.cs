// Stub of Finisar.SQLite's SQLiteDataAdapter: fills a DataSet from a SQLiteCommand through
// Mono.Data.Sqlite's reader.
using System;
using System.Data;
using Mono.Data.Sqlite;

namespace Finisar.SQLite
{
	/// <summary>
	/// Columns take the type their declared SQL type gives (BIT bool, DATETIME DateTime, INTEGER
	/// long), except that REAL comes back as double: Mono's provider reads REAL as float.
	/// </summary>
	public class SQLiteDataAdapter : IDisposable
	{
		private SQLiteCommand command;

		public SQLiteDataAdapter(SQLiteCommand command)
		{
			this.command = command;
		}

		/// <summary>
		/// Adds one table with the rows of the command's result and returns the row count.
		/// </summary>
		public int Fill(DataSet dataSet)
		{
			return command.Run(delegate(SqliteCommand cmd)
			{
				using (SqliteDataReader reader = cmd.ExecuteReader())
				{
					if (reader.FieldCount == 0)
					{
						return 0;
					}
					DataTable table = new DataTable("Table");
					for (int i = 0; i < reader.FieldCount; i++)
					{
						Type type = reader.GetFieldType(i);
						table.Columns.Add(reader.GetName(i), type == typeof(float) ? typeof(double) : type);
					}
					while (reader.Read())
					{
						object[] values = new object[reader.FieldCount];
						for (int i = 0; i < values.Length; i++)
						{
							values[i] = reader.IsDBNull(i) ? DBNull.Value
								: table.Columns[i].DataType == typeof(double) ? reader.GetDouble(i) : reader.GetValue(i);
						}
						table.Rows.Add(values);
					}
					dataSet.Tables.Add(table);
					return table.Rows.Count;
				}
			});
		}

		public void Dispose()
		{
		}
	}
}
