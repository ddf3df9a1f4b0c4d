/*
 * Code-behind for a chat cell template that shows another party's file, building on
 * ChatViewMediaCell.
 */
using SelmeVex.TeleService.RequesterClient.Core.Model;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatViewTheirsFileTemplate : Views.Component.ChatViewMediaCell
    {
        /// <summary>
        /// Gives the base cell the CachedImage element from this template's XAML to use as its
        /// thumbnail.
        /// </summary>
        protected override FFImageLoading.Forms.CachedImage ThumbnailImage => CachedImage;

        public ChatViewTheirsFileTemplate()
        {
            InitializeComponent();

            // Runs after InitializeComponent, which creates DownloadButton, and scales its
            // existing alpha by 0.3, so a fully opaque colour ends up at 0.3 opacity.
            DownloadButton.BackgroundColor = DownloadButton.BackgroundColor.MultiplyAlpha(0.3);
        }
    }
}
