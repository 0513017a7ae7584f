/*
 * Defines the row stored in the "Statistics" table, with an index over module and valueName, plus
 * an in-memory record with the same value fields.
 */
using System;

using Pelbeza.Storage;
using Pelbeza.Storage.SQLite;
using log4net;

namespace Pelbeza.Services.Statistics
{
    [StorageAttribute("Statistics")]
    [StorageIndex(false, "StatisticsIndex1", "module|valueName")]
    public class StatsSqliteLogItem: StorageItem, ICloneable
    {
        [StorageMember(1, "module", "VARCHAR(64)", false, false)]
        public string ModuleName;
        [StorageMember(2, "valueName", "VARCHAR(128)", false, false)]
        public string ValueName;
        [StorageMember(3, "timestamp", "DATETIME", false, false)]
        public DateTime Timestamp;
        [StorageMember(4, "intValue", "INTEGER", true, false)]
        public int IntValue;
        [StorageMember(5, "strValue", "VARCHAR(1024)", true, false)]
        public string StrValue;
        [StorageMember(6, "binValue", "BLOB(4096)", true, false)]
        public byte[] BinValue;

        /// <summary>
        /// A shallow copy: the clone shares the BinValue array with the original, so changing the
        /// bytes of one changes the other.
        /// </summary>
        public object Clone()
        {
            StatsSqliteLogItem newItem = new StatsSqliteLogItem();
            newItem.ModuleName = this.ModuleName;
            newItem.ValueName = this.ValueName;
            newItem.Timestamp = this.Timestamp;
            newItem.IntValue = this.IntValue;
            newItem.StrValue = this.StrValue;
            newItem.BinValue = this.BinValue;

            return newItem;
        }
    }

    /// <summary>
    /// Carries no module or value name. Clone returns a boxed copy that shares BinValue.
    /// </summary>
    public struct StatsMemoryLogItem : ICloneable
    {
        public DateTime Timestamp;
        public int IntValue;
        public string StrValue;
        public byte[] BinValue;

        public Object Clone()
        {
            return new StatsMemoryLogItem()
            {
                Timestamp = this.Timestamp,
                IntValue = this.IntValue,
                StrValue = this.StrValue,
                BinValue = this.BinValue
            };
        }
    };
}
