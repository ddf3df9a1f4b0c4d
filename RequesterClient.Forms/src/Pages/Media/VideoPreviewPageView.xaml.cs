/*
 * Xamarin.Forms page code-behind that adds no behavior of its own; its content comes from paired
 * XAML markup.
 */
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Media;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Media {
    
    
    public partial class VideoPreviewPageView : SelmeVex.TeleService.RequesterClient.Forms.Pages.Common.PageView {
        
        public VideoPreviewPageView() {
            // Loads the XAML-declared content; omitting this leaves the page empty.
            this.InitializeComponent();
        }
    }
}
