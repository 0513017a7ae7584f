/*
 * Lends one OleDbConnection from a shared MsgQueue for the lifetime of a helper and hands it back
 * on Dispose, so a caller is expected to pair construction with Dispose, for example in a using
 * block. Every item in the queue must be an OleDbConnection, or the cast in the constructor
 * throws.
 */
using System;

using System.Data;
using System.Data.OleDb;

using Pelbeza.Sys;

namespace Pelbeza.Storage.JetDB
{
    public class JetDBConnectionHelper : IDisposable
    {
        public JetDBConnectionHelper(MsgQueue connectionQueue)
        {
            this.connectionQueue = connectionQueue;
            // Takes a connection off the shared queue; Dispose is the only place in this class
            // that puts one back.
            connection = (OleDbConnection)connectionQueue.Dequeue();
        }

        private MsgQueue connectionQueue;
        private OleDbConnection connection;
        public OleDbConnection Connection
        {
            get
            {
                return connection;
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            // perform some self check and auto recovery
            try
            {
                // A closed connection is replaced by a new one built from the same connection
                // string and opened, so the queue gets back a usable connection instead of the
                // closed one.
                if (ConnectionState.Closed == connection.State)
                {
                    string connString = connection.ConnectionString;
                    connection = new OleDbConnection();
                    connection.ConnectionString = connString;
                    // If opening fails, the exception escapes, but the connection is still enqueued,
                    // keeping the pool size.
                    connection.Open();
                }
            }
            finally
            {
                // Whichever object is current at this point is returned: the original connection,
                // or its replacement.
                connectionQueue.Enqueue(connection);
            }
        }
        #endregion

        public delegate void OnDatabaseMalformed(string databasePath);
    }
}
