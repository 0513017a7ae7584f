/*
 * Marks a public field as a storage column. From the SQL type text given at construction it
 * derives the member type, the ADO.NET DbType and any declared string length, which the SQL
 * builders use for quoting, truncation and parameter typing.
 */
using System;
using System.Data;

namespace Pelbeza.Storage
{
	public sealed class StorageMemberAttribute : Attribute
	{
		private int index;
		private String name;
		private String type;
		private bool nullable;
		private bool primaryKey;
		private StorageMemberType memberType = StorageMemberType.NONE;
		private DbType dbType;
		private int stringLength = 0;

		public StorageMemberAttribute(int index, String name, String type, bool nullable, bool primaryKey)
		{
			this.index = index;
			this.name = name;
			this.type = type;
			this.nullable = nullable;
			this.primaryKey = primaryKey;
			// Only the text before the first '(' picks the type; it is upper-cased but not
			// trimmed. Example: "varchar(32)" gives VARCHAR, DbType.String and length 32, while
			// "CHAR" alone keeps length 0. An unlisted word leaves the member type NONE and dbType
			// at its default.
			string[] newType = type.Split('(');
			switch(newType[0].ToUpper())
			{
				case "BLOB":
				case "BINARY":
					memberType = StorageMemberType.BINARY;
					dbType = DbType.Binary;
					break;
				case "BIT":
					memberType = StorageMemberType.BIT;
					dbType = DbType.Boolean;
					break;
				case "CHAR":
					memberType = StorageMemberType.CHAR;
					dbType = DbType.StringFixedLength;
					if ( newType.Length > 1 )
					{
						string[] tmpNewType = newType[1].Split(')');
						// The text between '(' and ')' must be an integer, or int.Parse throws and
						// the attribute cannot be built.
						stringLength = int.Parse(tmpNewType[0]);
					}
					break;
				case "MEMO":
				case "VARCHAR":
					memberType = StorageMemberType.VARCHAR;
					dbType = DbType.String;
					if ( newType.Length > 1 )
					{
						string[] tmpNewType = newType[1].Split(')');
						stringLength = int.Parse(tmpNewType[0]);
					}
					break;
				case "DATETIME":
					memberType = StorageMemberType.DATETIME;
					dbType = DbType.DateTime;
					break;
				case "LONG":
					memberType = StorageMemberType.LONG;
					dbType = DbType.Int64;
					break;
				case "INTEGER":
					memberType = StorageMemberType.INTEGER;
					dbType = DbType.Int64;
					break;
				case "REAL":
					memberType = StorageMemberType.REAL;
					dbType = DbType.Double;
					break;
			}
		}

		public int Index
		{
			get
			{
				return this.index;
			}
		}

		public String Name
		{
			get
			{
				// The name is bracket-quoted for use in SQL text; NameWOEscapeChar gives the bare
				// name used for parameter names.
				return "["+this.name+"]";
			}
		}

		public String NameWOEscapeChar
		{
			get
			{
				return this.name;
			}
		}

		public StorageMemberType Type
		{
			get
			{
				return this.memberType;
			}
		}

		public DbType DBType
		{
			get
			{
				return this.dbType;
			}
		}

		public String FullType
		{
			get
			{
				return this.type;
			}
		}

		public bool IsStringFormat
		{
			get
			{
				// These types are written quoted in literal SQL; DATETIME counts here even though
				// its DbType is not a string type.
				if ( this.Type == StorageMemberType.CHAR || this.Type == StorageMemberType.VARCHAR || this.Type == StorageMemberType.DATETIME )
				{
					return true;
				}
				return false;
			}
		}

		public bool Nullable
		{
			get
			{
				return this.nullable;
			}
		}

		public bool IsPrimaryKey
		{
			get
			{
				return this.primaryKey;
			}
		}

		public int StringLength
		{
			get { return stringLength; }
		}
	}
}
