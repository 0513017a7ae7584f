namespace Pelbeza.StatisticsInterfaces
{
    /// <summary>
    /// Gives the value named valueName for the current period; null means nothing to report.
    /// </summary>
    public delegate object StatsGetDataDelegate(string valueName);

    /// <summary>
    /// A module's statistics: values are published as they happen, or pulled on a schedule from
    /// a subscribed delegate.
    /// </summary>
    public interface IStatisticsLog
    {
        void Publish(string valueName, int value);
        void Publish(string valueName, string value);
        void Publish(string valueName, object value);

        /// <summary>
        /// Calls getData first after dueSec seconds, then every periodSec seconds, and publishes
        /// what it returns under valueName.
        /// </summary>
        void Subscribe(StatsGetDataDelegate getData, string valueName, int dueSec, int periodSec);
    }
}
