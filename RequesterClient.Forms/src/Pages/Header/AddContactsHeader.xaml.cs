/*
 * Code-behind for a control template whose layout is defined in XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Header
{
    public partial class AddContactsHeader : ControlTemplate
    {
        public AddContactsHeader()
        {
            // Loads the paired XAML markup into this template.
            InitializeComponent();
        }
    }
}
