/*
 * Compact XAML chat cell for another party's file message, giving the base cell its cached image
 * as the thumbnail.
 */
using FFImageLoading.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident.Templates
{
    using SelmeVex.TeleService.RequesterClient.Forms.Views.Component;

    using Xamarin.Forms.Xaml;

    public partial class ChatViewTheirsFileCompactTemplate : ChatViewMediaCell
    {
        protected override CachedImage ThumbnailImage => CachedImage;

        public ChatViewTheirsFileCompactTemplate()
        {
            // Must come first: it creates DownloadButton, whose alpha the next step scales by 0.3,
            // so 1.0 becomes 0.3.
            this.InitializeComponent();

            // update button color
            this.DownloadButton.BackgroundColor = this.DownloadButton.BackgroundColor.MultiplyAlpha(0.3F);
        }
    }
}
