/*
 * States of a remote call peer; Unknown is 0, so an unset value reads Unknown.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Media
{
    public enum RemotePeerState
    {
        Unknown,
        Disconnected,
        Invited,
        Connecting,
        Connected,
        Declined,
        Left,
        ShowingStoppedConferenceLayout
    }
}
