/*
 * Defines an EPG listener, started and stopped per channel, that hands OPML text to added
 * observers.
 */
namespace Cyvidex
{
    public interface IEPGTopicListener
    {
        void AddObserver(IEPGObserver observer);
        void GetLatestEPG(string epgChannel);
        void Start(string epgChannel);
        void Stop();
    }

    public interface IEPGObserver
    {
        void ProcessOPML(string opml);
    }
}
