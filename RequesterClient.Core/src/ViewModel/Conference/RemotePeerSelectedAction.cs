/*
 * Two actions on a selected remote peer, numbered zero and one.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Conference
{
    public enum RemotePeerSelectedAction
    {
        HandoverModerator = 0,
        ShowData = 1
    }
}
