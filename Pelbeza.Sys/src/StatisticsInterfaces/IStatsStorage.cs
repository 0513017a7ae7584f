using System.Data;

namespace Pelbeza.StatisticsInterfaces
{
    /// <summary>
    /// Holds a module's values.
    /// </summary>
    public interface IStatsStorage
    {
        void Insert(string valueName, int value);
        void Insert(string valueName, string value);
        void Insert(string valueName, object value);

        void Update(string valueName, int value);
        void Update(string valueName, string value);
        void Update(string valueName, object value);

        bool IsExists(string valueName);

        /// <summary>
        /// The module's rows, with the columns module, valueName, timestamp, intValue, strValue
        /// and binValue.
        /// </summary>
        DataSet QueryModule();
    }
}
