namespace Pelbeza.StatisticsInterfaces
{
    /// <summary>
    /// Uploads statistics data to a collector.
    /// </summary>
    public interface IStatsLogger
    {
        void Log(string url, object data);
    }
}
