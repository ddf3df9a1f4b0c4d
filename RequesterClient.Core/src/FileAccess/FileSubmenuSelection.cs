/*
 * File submenu choices; Unknown is 0, so an unset value reads Unknown.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.FileAccess
{
    public enum FileSubmenuSelection
    {
        Unknown,
        Open,
        Remove,
        Send
    }
}
