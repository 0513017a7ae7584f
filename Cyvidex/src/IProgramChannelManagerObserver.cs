/*
 * Callbacks for channels being added, removed by name, or changing their current program.
 */
namespace Cyvidex
{
    public interface IProgramChannelManagerObserver
    {
        void OnNewChannel(ProgramChannel programChannel);
        void OnRemoveChannel(string channelName);
        void OnChannelCurrentProgramChanged(string channelName);
    }
}
