/*
 * A control template whose content is defined entirely in its paired XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Header
{
    public partial class ContactDetailsHeader : ControlTemplate
    {
        public ContactDetailsHeader()
        {
            // Loads that markup, without which the template has no content.
            InitializeComponent();
        }
    }
}
