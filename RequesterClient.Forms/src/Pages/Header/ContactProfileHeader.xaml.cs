/*
 * Defines a reusable Xamarin.Forms control template whose content is built from its paired XAML
 * markup when constructed.
 */
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Header
{
    public partial class ContactProfileHeader : ControlTemplate
    {
        public ContactProfileHeader()
        {
            // Loads the XAML-declared visual tree into this template instance.
            InitializeComponent();
        }
    }
}
