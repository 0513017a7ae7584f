// Stub of Finisar.SQLite's SQLiteParameter and its collection: plain holders that SQLiteCommand
// binds to Mono.Data.Sqlite when it runs.
using System;
using System.Collections;
using System.Data;

namespace Finisar.SQLite
{
	public class SQLiteParameter : IDbDataParameter
	{
		public DbType DbType { get; set; }
		public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
		public bool IsNullable { get { return true; } }
		public string ParameterName { get; set; }
		public string SourceColumn { get; set; }
		public DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
		public object Value { get; set; }
		public byte Precision { get; set; }
		public byte Scale { get; set; }
		public int Size { get; set; }
	}

	public class SQLiteParameterCollection : ArrayList, IDataParameterCollection
	{
		public object this[string parameterName]
		{
			get { return this[IndexOf(parameterName)]; }
			set { this[IndexOf(parameterName)] = value; }
		}

		public bool Contains(string parameterName)
		{
			return IndexOf(parameterName) >= 0;
		}

		public int IndexOf(string parameterName)
		{
			for (int i = 0; i < Count; i++)
			{
				if (((SQLiteParameter)this[i]).ParameterName == parameterName)
				{
					return i;
				}
			}
			return -1;
		}

		public void RemoveAt(string parameterName)
		{
			RemoveAt(IndexOf(parameterName));
		}
	}
}
