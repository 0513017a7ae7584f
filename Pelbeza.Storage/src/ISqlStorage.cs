/*
 * Declares the contract for a SQL-backed store: loading it from a path, running commands with or
 * without a DataSet result, creating tables from StorageItem objects and writing them, and
 * reporting the engine name and path.
 */
using System;

using System.Data;

namespace Pelbeza.Storage
{
    public enum StorageMemberType
    {
        NONE,
        BINARY,
        BIT,
        BLOB,
        CHAR,
        DATETIME,
        INTEGER,
        LONG,
        REAL,
        VARCHAR
    }

    public interface ISqlStorage : IDisposable
    {
        bool Load(string storagePath);
        bool Load(string storagePath, int numberOfConnections);
        void Execute(string command);
        DataSet ExecuteDataSet(string command);

        void CreateTableFromItem(StorageItem item);
        void InsertItem(StorageItem item);
        void UpdateItem(StorageItem item);

        void Vacumm();

        /// <summary>
        /// SQLConversionHelper compares this name, ignoring case, against "MSJetDB" and "SQLite" to
        /// pick the date literal delimiters.
        /// </summary>
        string DBEngine
        {
            get;
        }
        string StoragePath
        {
            get;
        }
    }
}
