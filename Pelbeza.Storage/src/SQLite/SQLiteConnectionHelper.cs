/*
 * Borrows one SQLite connection from a shared MsgQueue for as long as the helper lives. The
 * constructor dequeues the connection, and Dispose puts it back. Before it is put back, Check
 * swaps in a freshly opened connection if the old one reports an error or is closed. A LastError
 * of 11 first raises the static onDatabaseImageMalformed event with the connection's Data Source
 * path. The object returned to the queue can therefore differ from the one that was taken.
 */
using System;
using Pelbeza.Sys;
using Finisar.SQLite;
using Pelbeza.Sys;
using System.Data;
using System.Runtime.CompilerServices;



namespace Pelbeza.Storage.SQLite
{
	/// <summary>
	/// Summary description for SQLiteConnectionHelper.
	/// </summary>
	public class SQLiteConnectionHelper : IDisposable
	{
		private MsgQueue connectionQueue;
		private SQLiteConnection connection;

		public delegate void OnDatabaseMalformed(string databasePath); /*处理文件损坏委托*/
		private static OnDatabaseMalformed onDatabaseMalformed;
		
		/*处理文件损坏事件*/
		public static event OnDatabaseMalformed onDatabaseImageMalformed
		{
			// Synchronized on a static accessor locks on the type, so concurrent subscribers don't
			// lose each other's handlers.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				onDatabaseMalformed += value; /*添加连接损坏处理方法*/
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				onDatabaseMalformed -= value;

			}
		}

		public SQLiteConnectionHelper(MsgQueue connectionQueue)
		{
			this.connectionQueue = connectionQueue;
			this.connection = (SQLiteConnection)connectionQueue.Dequeue();
		}

		public SQLiteConnection Connection
		{
			get
			{
				return this.connection;
			}
		}

		/*检查与SQLiteConnection是否已经有一个问题的监测*/
		private void Check()
		{
			/*若与SQLiteConnection连接出现错误*/
			if(this.connection.LastError != 0||ConnectionState.Closed==this.connection.State)
			{							
				if(this.connection.LastError==11 && onDatabaseMalformed!=null)
				{
					// The connection string is split into key=value pairs, and pieces without '='
					// or starting with it are skipped; for example, "Data Source=a.db;New=True"
					// passes a.db to each handler.
					string[] strs=this.connection.ConnectionString.Split(";".ToCharArray());
					foreach(string str in strs)
					{
						int indexOfEquel=str.IndexOf('=');
						if(indexOfEquel<=0)
							continue;
						string key=str.Substring(0,indexOfEquel).Trim();
						string val=str.Substring(indexOfEquel+1).Trim();
						if(key.Equals("Data Source"))
						{
							onDatabaseMalformed(val);
						}
					}
					
				}

				/*得到当前连接对象的链接字符*/
				string connecionString = this.connection.ConnectionString.Replace("New=True","New=False");
				/*开始释放当前连接对象*/
				if ( !( this.connection.State == ConnectionState.Closed ) ) this.connection.Dispose();
				// The replacement reuses the old connection string with New=True turned into
				// New=False, so "Data Source=a.db;New=True" becomes "Data Source=a.db;New=False".
				this.connection = new SQLiteConnection();
				/*指定新生成的连接对象的连接字符*/
				this.connection.ConnectionString = connecionString;
				/*开始连接数据库文件*/
				this.connection.Open();
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			try
			{
				Check();
			}
			finally
			{
				// Enqueuing in finally returns a connection even when reopening throws; that
				// unopened object then reads as Closed, and the next Dispose tries again.
				this.connectionQueue.Enqueue( this.connection );
			}

		}

		#endregion

	}
}
