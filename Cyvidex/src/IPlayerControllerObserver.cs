/*
 * Callback for being told the player changed its program channel.
 */
namespace Cyvidex
{
    public interface IPlayerControllerObserver
    {
        void OnChannelChanged(ProgramChannel programChannel);
    }
}
