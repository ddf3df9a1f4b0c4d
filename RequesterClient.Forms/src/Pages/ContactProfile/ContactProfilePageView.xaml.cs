/*
 * Code-behind for a contact profile page derived from Common.PageView, with its XAML markup
 * compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.ContactProfile;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.ContactProfile
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ContactProfilePageView : Common.PageView
    {
        public ContactProfilePageView()
        {
            // Generated from the XAML, this builds the page's elements, so it must run before any
            // of them are accessed.
            InitializeComponent();
        }
    }
}
