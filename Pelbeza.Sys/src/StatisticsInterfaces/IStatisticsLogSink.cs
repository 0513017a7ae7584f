namespace Pelbeza.StatisticsInterfaces
{
    /// <summary>
    /// Receives every value a statistics log publishes.
    /// </summary>
    public interface IStatisticsLogSink
    {
        void OnPublish(string valueName, int value);
        void OnPublish(string valueName, string value);
        void OnPublish(string valueName, object value);
    }
}
