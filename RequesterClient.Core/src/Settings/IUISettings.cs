using SelmeVex.TeleService.RequesterClient.Core.Enums;
using SelmeVex.TeleService.RequesterClient.Core.Security;

namespace SelmeVex.TeleService.RequesterClient.Core.Settings
{
    /// <summary>
    /// UiSettings exist for purposes of declaration of changeable ui settings.
    /// </summary>
    public interface IUISettings
    {
        /// <summary>
        /// Sets the chat font size.
        /// </summary>
        /// <param name="fontSize">Font size.</param>
        void SetChatFontSize(ChatFontSize fontSize);
    }
}
