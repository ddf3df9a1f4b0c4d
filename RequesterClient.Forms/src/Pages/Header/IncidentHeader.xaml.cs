/*
 * Xamarin.Forms control template whose content is declared in paired XAML markup.
 */
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Header
{
    public partial class IncidentHeader : ControlTemplate
    {
        public IncidentHeader()
        {
            InitializeComponent();
        }
    }
}
