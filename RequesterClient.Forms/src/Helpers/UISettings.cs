using SelmeVex.TeleService.RequesterClient.Core.Enums;
using SelmeVex.TeleService.RequesterClient.Core.Settings;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Helpers
{
    /// <summary>
    /// Applies UI settings to the application's resources: the chat font size selects the Small,
    /// Medium or Large variant of the chat font sizes in App.xaml for the dynamic resource keys
    /// that the chat templates use.
    /// </summary>
    public class UISettings : IUISettings
    {
        public void SetChatFontSize(ChatFontSize fontSize)
        {
            var resources = Application.Current.Resources;
            resources["ChatHeaderFontSize"] = resources[$"ChatHeader{fontSize}FontSize"];
            resources["ChatMessageFontSize"] = resources[$"ChatMessage{fontSize}FontSize"];
        }
    }
}
