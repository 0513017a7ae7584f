namespace Pelbeza.StatisticsInterfaces
{
    /// <summary>
    /// Decides how a published value reaches its storage.
    /// </summary>
    public interface IStatsFilter
    {
        void Process(string valueName, int value);
        void Process(string valueName, string value);
        void Process(string valueName, object value);

        IStatsStorage Storage { get; set; }
    }
}
