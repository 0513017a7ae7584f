using System;
using System.Data;
using System.Globalization;
using System.Xml.Serialization;
using System.Reflection;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;

namespace Pelbeza.Storage
{


	/// <summary>
	/// Maps a record class to SQL through attributes: a class-level StorageAttribute gives the
	/// table name, public fields marked with StorageMemberAttribute are columns, and
	/// StorageIndexAttribute gives indexes.
	/// </summary>
	[ComVisible(true)]
	public class StorageItem
	{
		/// <summary>
		/// The Table Name of storage item
		/// </summary>
		virtual public String Name
		{
			get
			{
				// Only the first StorageAttribute counts; a class without one yields an empty
				// name, so the built SQL would have no table name.
				StorageAttribute [] sas = (StorageAttribute[])(this.GetType().GetCustomAttributes(typeof(StorageAttribute),false));
				if ( sas.Length == 0 ) return string.Empty;
				else return sas[0].Name;
			}
		}
		/// <summary>
		/// Get all storage memember
		/// </summary>
		[XmlIgnore]
		virtual public ArrayList StorageMembers
		{
			get
			{
				ArrayList list = new ArrayList();
				// GetFields returns public fields only; the order is not guaranteed by reflection,
				// so the column order in the generated SQL follows whatever order the runtime
				// gives.
				FieldInfo [] fields = this.GetType().GetFields();
				foreach ( FieldInfo field in fields )
				{
					StorageMemberAttribute [] attributes = (StorageMemberAttribute[])(field.GetCustomAttributes(typeof(StorageMemberAttribute),false));
					if ( attributes.Length > 0 )
					{
						list.Add(field);
					}
				}
				return list;
			}
		}

		[XmlIgnore]
		virtual public ArrayList Indexes
		{
			get
			{
				FieldInfo [] fields = this.GetType().GetFields();
				ArrayList indexList = new ArrayList();
				// One inner list per index attribute, matched to fields by case-insensitive name;
				// a listed name with no matching field is dropped without an error, so an inner
				// list can be shorter than its attribute or even empty.
				StorageIndexAttribute [] attributes = (StorageIndexAttribute[])(this.GetType().GetCustomAttributes(typeof(StorageIndexAttribute), false));
				
				for ( int m = 0; m < attributes.Length; m ++ )
				{
					ArrayList list = new ArrayList();
					foreach ( String index in attributes[m].Indexes )
					{
						foreach ( FieldInfo field in fields )
						{
							if ( String.Compare(index, field.Name, true) == 0 )
							{
								list.Add(field);
								// The first field that matches wins; later fields differing only
								// in case are never used.
								break;
							}
						}
					}
					indexList.Add(list);
				}

				return indexList;
			}
		}

		[XmlIgnore]
		virtual public ArrayList UniqueIndexes
		{
			get
			{
				FieldInfo [] fields = this.GetType().GetFields();
				ArrayList uniqueIndexList = new ArrayList();
				StorageIndexAttribute [] attributes = (StorageIndexAttribute[])(this.GetType().GetCustomAttributes(typeof(StorageIndexAttribute), false));
				
				for ( int m = 0; m < attributes.Length; m ++ )
				{
					// The same case-insensitive matching as Indexes, but only attributes marked
					// Unique are kept, so the positions here do not match the positions in
					// Indexes.
					if ( attributes[m].Unique )
					{
						ArrayList list = new ArrayList();
						foreach ( String index in attributes[m].Indexes )
						{
							foreach ( FieldInfo field in fields )
							{
								if ( String.Compare(index, field.Name, true) == 0 )
								{
									list.Add(field);
									break;
								}
							}
						}
						uniqueIndexList.Add(list);
					}
				}

				return uniqueIndexList;
			}
		}

		[XmlIgnore]
		virtual public FieldInfo PrimaryKey
		{
			get
			{
				FieldInfo [] fields = this.GetType().GetFields();
				foreach ( FieldInfo field in fields )
				{
					StorageMemberAttribute [] attributes = (StorageMemberAttribute[])(field.GetCustomAttributes(typeof(StorageMemberAttribute),false));
					// The first marked field with IsPrimaryKey wins; any further primary-key
					// fields are ignored.
					if ( attributes.Length > 0 && attributes[0].IsPrimaryKey )
					{
						return field;
					}
				}
				return null;
			}
		}
	}

	public class SQLCommandHelper
	{
		public static String CreateTableSQL( StorageItem item )
		{
			FieldInfo [] fields = item.GetType().GetFields();
			StringBuilder s = new StringBuilder();
			s.Append("CREATE TABLE "+item.Name+"( ");

			foreach ( FieldInfo field in fields )
			{
				StorageMemberAttribute [] attributes = (StorageMemberAttribute[])(field.GetCustomAttributes(typeof(StorageMemberAttribute),false));
				if ( attributes.Length > 0 )
				{
					// Each column ends with a comma, either alone or after PRIMARY KEY, so that
					// the trailing-comma removal below always has one to take off.
					s.Append(attributes[0].Name+" "+attributes[0].FullType+" "+(attributes[0].IsPrimaryKey?"PRIMARY KEY,":","));
				}
			}
			// With no marked fields this removes the space after "( " instead of a comma.
			s.Remove( s.Length -1,1);
			s.Append(");");
			return s.ToString();
		}

		public static String UpdateItemTableSQL( StorageItem item )
		{
			StringBuilder s = new StringBuilder();
			s.Append("UPDATE "+item.Name+" SET ");
			
			ArrayList reference = new ArrayList();
			// The WHERE key is chosen in this order: the primary key, then the first unique index,
			// then the first plain index. With none of these an empty string comes back, and
			// callers must check for it.
			if ( item.PrimaryKey != null )
			{
				reference.Add(item.PrimaryKey);
			}
			else if ( item.UniqueIndexes.Count > 0 )
			{
				ArrayList index = ( ArrayList ) item.UniqueIndexes[ 0 ];
				foreach ( FieldInfo field in index )
				{
					reference.Add( field );
				}
			}
			else
			{
				if (item.Indexes.Count == 0) return string.Empty;
				ArrayList index = ( ArrayList ) item.Indexes[ 0 ];
				foreach ( FieldInfo field in index )
				{
					reference.Add( field );
				}
			}

			foreach ( FieldInfo field in item.StorageMembers )
			{
				// Key fields are left out of SET, so only non-key columns get updated.
				if ( !reference.Contains( field ) )
				{
					StorageMemberAttribute [] attributes = (StorageMemberAttribute[])(field.GetCustomAttributes(typeof(StorageMemberAttribute),false));
					if ( attributes.Length > 0 )
					{
						if ( attributes[0].IsStringFormat  )
						{
							if ( attributes[0].DBType == DbType.String || attributes[0].DBType == DbType.StringFixedLength )
							{
								// String values are cut to the declared length, so a key longer
								// than its column still matches the stored, truncated value.
								// Example: with VARCHAR(5), "abcdefg" becomes "abcde".
								string sp = (string)field.GetValue(item) ?? string.Empty;
								// StringLength is 0 when the type has no "(n)". In that case any
								// non-empty string is cut to "".
								if ( sp.Length > attributes[0].StringLength ) sp = sp.Remove(attributes[0].StringLength,sp.Length - attributes[0].StringLength);
								// Doubling the single quotes keeps quoted literals intact, for
								// example O'Neil becomes 'O''Neil'.
								s.Append(attributes[0].Name+"='"+sp.Replace("'","''")+"',");
							}
							else
							{
								// DATETIME is string-format but not a string DbType, so the value
								// is quoted as invariant ISO 8601 text with no length cut.
								s.Append(attributes[0].Name+"='"+string.Format(CultureInfo.InvariantCulture,"{0:yyyy-MM-dd HH:mm:ss.FFFFFFF}",field.GetValue(item))+"',");
							}
						}
						else
						{
							s.Append(attributes[0].Name+"="+Convert.ToString(field.GetValue(item) ?? "NULL",CultureInfo.InvariantCulture)+",");
						}
					}
				}
			}
			// With no non-key members the only thing left is SET's trailing space, and that is
			// what gets removed here.
			s.Remove( s.Length -1,1);
			s.Append(" WHERE ");
			int i= 0;
			// k marks the last reference so that " and " is put only between conditions, never
			// after the last one.
			int k= reference.Count-1;
			foreach ( FieldInfo field in reference )
			{
				StorageMemberAttribute [] attributes = (StorageMemberAttribute[])(field.GetCustomAttributes(typeof(StorageMemberAttribute),false));
				if ( attributes.Length > 0 )
				{
					if ( attributes[0].IsStringFormat  )
					{
						if ( attributes[0].DBType == DbType.String || attributes[0].DBType == DbType.StringFixedLength )
						{
							string sp = (string)field.GetValue(item) ?? string.Empty;
							if ( sp.Length > attributes[0].StringLength ) sp = sp.Remove(attributes[0].StringLength,sp.Length - attributes[0].StringLength);
							s.Append(attributes[0].Name+"='"+sp.Replace("'","''") + (i == k? "'": "' and "));
						}
						else
						{
							s.Append(attributes[0].Name+"='"+field.GetValue(item)+(i == k ? "'":"' and "));
						}
					}
					else
					{
						s.Append(attributes[0].Name+"="+field.GetValue(item)+(i == k ? "":" and "));
					}
				}
				i ++;
			}
			s.Append(";");
			return s.ToString();
		}

		/// <summary>
		/// SET values go through parameters named after the unescaped column names, but the WHERE
		/// clause is still built from inline literals, the same as the plain overload.
		/// </summary>
		public static String UpdateItemTableSQL( StorageItem item,IDataParameterCollection parameters,Type parameterType )
		{
			StringBuilder s = new StringBuilder();
			s.Append("UPDATE "+item.Name+" SET ");
			
			ArrayList reference = new ArrayList();
			if ( item.PrimaryKey != null )
			{
				reference.Add(item.PrimaryKey);
			}
			else if ( item.UniqueIndexes.Count > 0 )
			{
				ArrayList index = ( ArrayList ) item.UniqueIndexes[ 0 ];
				foreach ( FieldInfo field in index )
				{
					reference.Add( field );
				}
			}
			else
			{
				if (item.Indexes.Count == 0) return string.Empty;
				ArrayList index = ( ArrayList ) item.Indexes[ 0 ];
				foreach ( FieldInfo field in index )
				{
					reference.Add( field );
				}
			}

			foreach ( FieldInfo field in item.StorageMembers )
			{
				if ( !reference.Contains( field ) )
				{
					StorageMemberAttribute [] attributes = (StorageMemberAttribute[])(field.GetCustomAttributes(typeof(StorageMemberAttribute),false));
					if ( attributes.Length > 0 )
					{
						s.Append(attributes[0].Name+"=@"+attributes[0].NameWOEscapeChar+",");

						// parameterType must be a concrete IDbDataParameter with a parameterless
						// constructor.
						IDbDataParameter para = (IDbDataParameter)Activator.CreateInstance(parameterType);
						para.DbType = attributes[0].DBType;
						para.ParameterName = "@"+attributes[0].NameWOEscapeChar;

						// DateTime is left out so the parameter keeps its native value and is not
						// cast to string, which would throw.
						if ( attributes[0].IsStringFormat && para.DbType != DbType.DateTime)
						{
							string sp = (string)field.GetValue(item);
							if ( sp != null && sp.Length > attributes[0].StringLength ) sp = sp.Remove(attributes[0].StringLength,sp.Length - attributes[0].StringLength);
							para.Value = sp;
						}
						else
						{
							para.Value = field.GetValue(item);
						}
						parameters.Add(para);
					}
				}
			}
			s.Remove( s.Length -1,1);
			s.Append(" WHERE ");
			int i= 0;
			int k= reference.Count-1;
			foreach ( FieldInfo field in reference )
			{
				StorageMemberAttribute [] attributes = (StorageMemberAttribute[])(field.GetCustomAttributes(typeof(StorageMemberAttribute),false));
				if ( attributes.Length > 0 )
				{
					if ( attributes[0].IsStringFormat  )
					{
						if ( attributes[0].DBType == DbType.String || attributes[0].DBType == DbType.StringFixedLength )
						{
							string sp = (string)field.GetValue(item) ?? string.Empty;
							if ( sp.Length > attributes[0].StringLength ) sp = sp.Remove(attributes[0].StringLength,sp.Length - attributes[0].StringLength);
							s.Append(attributes[0].Name+"='"+sp.Replace("'","''") + (i == k? "'": "' and "));
						}
						else
						{
							s.Append(attributes[0].Name+"='"+field.GetValue(item)+(i == k ? "'":"' and "));
						}
					}
					else
					{
						s.Append(attributes[0].Name+"="+field.GetValue(item)+(i == k ? "":" and "));
					}
				}
				i ++;
			}
			s.Append(";");
			return s.ToString();
		}

		public static String DeleteItemTableSQL( StorageItem item )
		{
			StringBuilder s = new StringBuilder();
			s.Append("DELETE FROM "+item.Name+" WHERE ");

			// The primary key comes first; only without one is the first index used, and that
			// index may match several rows.
			if ( item.PrimaryKey == null && item.Indexes.Count > 0 )
			{
				/* 使用第一个索引来定位 */
				ArrayList index = ( ArrayList ) item.Indexes[ 0 ];
				foreach ( FieldInfo field in index )
				{
					StorageMemberAttribute [] attributes = (StorageMemberAttribute[])(field.GetCustomAttributes(typeof(StorageMemberAttribute),false));
					if ( attributes.Length > 0 )
					{
						if ( attributes[0].IsStringFormat  )
						{
							if ( attributes[0].DBType == DbType.String || attributes[0].DBType == DbType.StringFixedLength )
							{
								string sp = (string)field.GetValue(item) ?? string.Empty;
								if ( sp.Length > attributes[0].StringLength ) sp = sp.Remove(attributes[0].StringLength,sp.Length - attributes[0].StringLength);
								// Each condition ends in "' and" with no trailing space; the three
								// characters " and" minus its space, that is "and", are cut off
								// below, which leaves the last literal followed by one space.
								s.Append(attributes[0].Name+"='"+sp.Replace("'","''") + "' and");
							}
							else
							{
								s.Append(attributes[0].Name+"='"+field.GetValue(item)+"' and");
							}
						}
						else
						{
							s.Append(attributes[0].Name+"="+field.GetValue(item)+" and");
						}
					}
				}
				// With an index whose fields did not resolve, this cuts into "WHERE ".
				s.Remove(s.Length - 3, 3);
			}
			else
			{
				if ( item.PrimaryKey == null ) return string.Empty;
				StorageMemberAttribute [] attributes = (StorageMemberAttribute[])(item.PrimaryKey.GetCustomAttributes(typeof(StorageMemberAttribute),false));
				if ( attributes.Length > 0 )
				{
					if ( attributes[0].IsStringFormat  )
					{
						if ( attributes[0].DBType == DbType.String || attributes[0].DBType == DbType.StringFixedLength )
						{
							string sp = (string)item.PrimaryKey.GetValue(item);
							if ( sp.Length > attributes[0].StringLength ) sp = sp.Remove(attributes[0].StringLength,sp.Length - attributes[0].StringLength);
							// Here the raw field name is used with no brackets, unlike the other
							// paths, which use the attribute's escaped Name.
							s.Append(item.PrimaryKey.Name+"='"+sp.Replace("'","''") + "'");
						}
						else
						{
							s.Append(item.PrimaryKey.Name+"='"+item.PrimaryKey.GetValue(item)+"'");
						}
					}
					else
					{
						s.Append(item.PrimaryKey.Name+"="+item.PrimaryKey.GetValue(item));
					}
				}
			}
			s.Append(";");
			return s.ToString();
		}

		/// <summary>
		/// 创建插入SQL语句
		/// </summary>
		public static String InsertItemTableSQL( StorageItem item )
		{
			FieldInfo [] fields = item.GetType().GetFields();
			StringBuilder s = new StringBuilder();
			s.Append("INSERT INTO "+item.Name);
			s.Append("(");
			// Columns and values come from the same fields array and the same filter, so their
			// positions line up one to one.
			foreach ( FieldInfo field in fields )
			{
				StorageMemberAttribute [] attributes = (StorageMemberAttribute[])(field.GetCustomAttributes(typeof(StorageMemberAttribute),false));
				if ( attributes.Length > 0 )
				{
					s.Append(attributes[0].Name + ",");
				}
			}
			s.Remove( s.Length -1,1);
			s.Append(")");

			s.Append("VALUES(");
			foreach ( FieldInfo field in fields )
			{
				StorageMemberAttribute [] attributes = (StorageMemberAttribute[])(field.GetCustomAttributes(typeof(StorageMemberAttribute),false));
				if ( attributes.Length > 0 )
				{
					if ( attributes[0].IsStringFormat  )
					{
						if ( attributes[0].DBType == DbType.String || attributes[0].DBType == DbType.StringFixedLength )
						{
							string sp = (string)field.GetValue(item) ?? string.Empty;
							if ( sp.Length > attributes[0].StringLength ) sp = sp.Remove(attributes[0].StringLength,sp.Length - attributes[0].StringLength);
							s.Append("'"+sp.Replace("'","''")+"',");
						}
						else
						{
							s.Append("'"+string.Format(CultureInfo.InvariantCulture,"{0:yyyy-MM-dd HH:mm:ss.FFFFFFF}",field.GetValue(item))+"',");
						}
					}
					else
					{
						// Non-string values are written as invariant text, so a null value gives
						// NULL, and a bool gives True or False.
						s.Append(Convert.ToString(field.GetValue(item) ?? "NULL",CultureInfo.InvariantCulture)+",");
					}
				}
			}
			s.Remove( s.Length -1,1);
			s.Append(");");

			return s.ToString();
		}

		/// <summary>
		/// 创建插入SQL语句
		/// </summary>
		public static String InsertItemTableSQL( StorageItem item,IDataParameterCollection parameters,Type parameterType )
		{
			FieldInfo [] fields = item.GetType().GetFields();
			StringBuilder s = new StringBuilder();
			s.Append("INSERT INTO "+item.Name);
			s.Append("(");
			foreach ( FieldInfo field in fields )
			{
				StorageMemberAttribute [] attributes = (StorageMemberAttribute[])(field.GetCustomAttributes(typeof(StorageMemberAttribute),false));
				if ( attributes.Length > 0 )
				{
					s.Append(attributes[0].Name + ",");
				}
			}
			s.Remove( s.Length -1,1);
			s.Append(")");

			s.Append("VALUES(");
			foreach ( FieldInfo field in fields )
			{
				StorageMemberAttribute [] attributes = (StorageMemberAttribute[])(field.GetCustomAttributes(typeof(StorageMemberAttribute),false));
				if ( attributes.Length > 0 )
				{
					s.Append("@"+attributes[0].NameWOEscapeChar+",");

					IDbDataParameter para = (IDbDataParameter)Activator.CreateInstance(parameterType);
					para.DbType = attributes[0].DBType;
					para.ParameterName = "@"+attributes[0].NameWOEscapeChar;

					// String members are cut to the declared length the same way as in update;
					// DateTime values are passed through untouched.
					if ( attributes[0].IsStringFormat  && para.DbType != DbType.DateTime)
					{
						string sp = (string)field.GetValue(item);
						if ( sp != null && sp.Length > attributes[0].StringLength ) sp = sp.Remove(attributes[0].StringLength,sp.Length - attributes[0].StringLength);
						para.Value = sp;
					}
					else
					{
						para.Value = field.GetValue(item);
					}
					parameters.Add(para);
				}
			}
			s.Remove( s.Length -1,1);
			s.Append(");");

			return s.ToString();
		}

		public static String CreateIndexSQL( StorageItem item )
		{
			StringBuilder s = new StringBuilder();
			StorageIndexAttribute [] attributes = (StorageIndexAttribute[])(item.GetType().GetCustomAttributes(typeof(StorageIndexAttribute),false));
			for ( int i = 0; i < attributes.Length; i ++ )
			{
				// Prefixes are "CREATE UNIQUE" or "CREATE "; the " INDEX" text starts with its own
				// space either way.
				s.Append("CREATE "+(attributes[i].Unique?"UNIQUE":""));
				s.Append(" INDEX "+attributes[i].Name);
				
				s.Append(" ON "+item.Name+"(");
				ArrayList list = attributes[i].Indexes;
				foreach ( string iName in list )
				{
					// Index column names are written as given, with no brackets and without
					// checking them against fields.
					s.Append(iName+",");
				}
				s.Remove( s.Length -1,1);
				s.Append(");");
			}
			
			// Several CREATE INDEX statements are joined into one string, each ending in ";". A
			// class with no indexes gives an empty string.
			return s.ToString();
		}
	}
}
