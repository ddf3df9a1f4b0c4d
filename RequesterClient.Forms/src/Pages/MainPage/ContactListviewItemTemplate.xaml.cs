/*
 * Defines a ViewCell whose visual content is built from its paired XAML markup.
 */
using SelmeVex.TeleService.RequesterClient.Forms.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.MainPage
{
    public partial class ContactListviewItemTemplate : ViewCell
    {
        public ContactListviewItemTemplate()
        {
            // Builds the XAML-declared layout; the cell's child views exist only after this call.
            InitializeComponent();
        }
    }
}
