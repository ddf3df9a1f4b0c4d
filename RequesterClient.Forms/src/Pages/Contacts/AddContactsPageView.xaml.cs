/*
 * Code-behind that builds this PageView's layout from its XAML, compiled at build time.
 */
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Contacts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddContactsPageView : PageView
    {
        public AddContactsPageView ()
        {
            // Named XAML elements stay unset until this call returns.
            InitializeComponent ();
        }
    }
}
