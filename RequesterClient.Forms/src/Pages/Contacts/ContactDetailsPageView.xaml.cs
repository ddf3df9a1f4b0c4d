/*
 * Code-behind for a Xamarin.Forms page derived from PageView, whose constructor loads the page's
 * XAML layout.
 */
namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Contacts {
    using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
    using Xamarin.Forms;

    public partial class ContactDetailsPageView : PageView {
        public ContactDetailsPageView() {
            // Builds the elements declared in XAML; named fields stay null until this runs.
            this.InitializeComponent();
        }
    }
}
