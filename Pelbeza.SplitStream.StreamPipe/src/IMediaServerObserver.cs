/*
 * Callbacks that let a media server ask an observer to connect, disconnect or handle an error.
 */
namespace Pelbeza.SplitStream.StreamPipe
{
    public interface IMediaServerObserver 
    {

        void Connect(string serverUrl);
        
        void Disconnect();
        void OnError(object sender, string state);
    }
}
