/*
 * Chat font sizes, ordered small to large with values 0 to 2.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Enums
{
    public enum ChatFontSize
    {
        Small,
        Medium,
        Large
    }
}
