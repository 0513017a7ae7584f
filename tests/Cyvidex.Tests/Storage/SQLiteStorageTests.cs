using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading;
using Pelbeza.Services.Statistics;
using Pelbeza.Storage;
using Pelbeza.Storage.SQLite;
using Xunit;

namespace Cyvidex.Tests
{
    [Storage("Tune")]
    [StorageIndex(true, "TuneIndex1", "code")]
    public class TuneItem : StorageItem
    {
        [StorageMember(1, "code", "CHAR(8)", false, false)]
        public string Code;
        [StorageMember(2, "enabled", "BIT", false, false)]
        public bool Enabled;
        [StorageMember(3, "exponent", "REAL", false, false)]
        public double Exponent;
        [StorageMember(4, "startDate", "DATETIME", false, false)]
        public DateTime Start;
        [StorageMember(5, "note", "VARCHAR(4)", true, false)]
        public string Note;
    }

    [Storage("Show")]
    [StorageIndex(false, "ShowIndex1", "channel")]
    public class ShowItem : StorageItem
    {
        [StorageMember(1, "id", "CHAR(8)", false, true)]
        public string Id;
        [StorageMember(2, "channel", "CHAR(8)", false, false)]
        public string Channel;
    }

    /// <summary>
    /// SQLiteStorage over the Finisar.SQLite stub: the table, the insert that turns into an update on
    /// the unique index, the typed read-back, and the malformed-database event.
    /// </summary>
    public class SQLiteStorageTests : IDisposable
    {
        private string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");

        public void Dispose()
        {
            File.Delete(path);
        }

        private static TuneItem Item(bool enabled, double exponent, string note)
        {
            TuneItem item = new TuneItem();
            item.Code = "bbc1";
            item.Enabled = enabled;
            item.Exponent = exponent;
            item.Start = new DateTime(2009, 3, 4, 5, 6, 7);
            item.Note = note;
            return item;
        }

        private SQLiteStorage Create()
        {
            SQLiteStorage db = new SQLiteStorage();
            Assert.True(db.Load(path));
            db.CreateTableFromItem(new TuneItem());
            return db;
        }

        [Fact]
        public void InsertOnTheUniqueIndexUpdatesAndReadsBackTypedValues()
        {
            using (SQLiteStorage db = Create())
            {
                db.InsertItem(Item(true, 1.5, null));
                db.InsertItem(Item(false, 0.1, "abcdef"));
                db.InsertItem(Item(true, 0.1, null));

                DataTable table = db.ExecuteDataSet("SELECT * FROM [Tune] WHERE enabled=1;").Tables[0];
                Assert.Equal(1, table.Rows.Count);
                DataRow row = table.Rows[0];
                Assert.Equal(0.1, (double)row["exponent"]);
                Assert.Equal(new DateTime(2009, 3, 4, 5, 6, 7), (DateTime)row["startDate"]);
                Assert.True((bool)row["enabled"]);
                Assert.Equal(DBNull.Value, row["note"]);

                db.InsertItem(Item(false, 0.1, "abcdef"));
                Assert.Equal("abcd", db.ExecuteDataSet("SELECT note FROM [Tune];").Tables[0].Rows[0]["note"]);
            }
        }

        [Fact]
        public void DeleteTakesOnlyTheRecordOfItsPrimaryKey()
        {
            using (SQLiteStorage db = Create())
            {
                db.CreateTableFromItem(new ShowItem());
                ShowItem first = new ShowItem();
                first.Id = "1";
                first.Channel = "news";
                ShowItem second = new ShowItem();
                second.Id = "2";
                second.Channel = "news";
                db.InsertItem(first);
                db.InsertItem(second);

                db.Execute(SQLCommandHelper.DeleteItemTableSQL(first));
                DataTable table = db.ExecuteDataSet("SELECT id FROM [Show];").Tables[0];
                Assert.Equal(1, table.Rows.Count);
                Assert.Equal("2", table.Rows[0]["id"]);
            }
        }

        [Fact]
        public void LiteralSqlWritesNullsAndInvariantNumbersAndDatesUnderAnyCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (SQLiteStorage db = Create())
                {
                    db.Execute(SQLCommandHelper.InsertItemTableSQL(Item(true, 1.5, null)));
                    Assert.Equal(1.5, (double)db.ExecuteDataSet("SELECT exponent FROM [Tune];").Tables[0].Rows[0]["exponent"]);

                    db.CreateTableFromItem(new StatsSqliteLogItem());
                    StatsSqliteLogItem item = new StatsSqliteLogItem();
                    item.ModuleName = "ui";
                    item.ValueName = "clicks";
                    item.Timestamp = new DateTime(2009, 3, 4, 5, 6, 7);
                    db.Execute(SQLCommandHelper.InsertItemTableSQL(item));
                    item.Timestamp = item.Timestamp.AddDays(1);
                    db.Execute(SQLCommandHelper.UpdateItemTableSQL(item));
                    DataRow row = db.ExecuteDataSet("SELECT * FROM [Statistics];").Tables[0].Rows[0];
                    Assert.Equal(new DateTime(2009, 3, 5, 5, 6, 7), (DateTime)row["timestamp"]);
                    Assert.Equal(DBNull.Value, row["binValue"]);
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void MalformedImageRaisesTheEventWithTheDataSource()
        {
            using (SQLiteStorage db = Create())
            {
                db.InsertItem(Item(true, 1.5, "x"));
            }
            using (FileStream file = new FileStream(path, FileMode.Open))
            {
                // Page 2 is the root page of the Tune table.
                file.Position = 4096;
                file.Write(new byte[100], 0, 100);
            }

            string reported = null;
            SQLiteConnectionHelper.OnDatabaseMalformed handler = delegate(string databasePath) { reported = databasePath; };
            SQLiteConnectionHelper.onDatabaseImageMalformed += handler;
            try
            {
                using (SQLiteStorage db = new SQLiteStorage())
                {
                    Assert.True(db.Load(path));
                    Assert.Empty(db.ExecuteDataSet("SELECT * FROM [Tune];").Tables);
                }
            }
            finally
            {
                SQLiteConnectionHelper.onDatabaseImageMalformed -= handler;
            }
            Assert.Equal(path, reported);
        }
    }
}
