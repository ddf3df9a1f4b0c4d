/*
 * A Xamarin.Forms cell whose views are declared in XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Contacts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddContactsItemTemplate : ViewCell
    {
        public AddContactsItemTemplate()
        {
            // Builds the XAML-declared views; without this call the cell has no content.
            InitializeComponent();
        }
    }
}
