/*
 * Declares a control template that is compiled from XAML and loads its markup when constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Header
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IncidentParticipantsHeader : ControlTemplate
    {
        public IncidentParticipantsHeader()
        {
            // Generated from the XAML; without this call the markup is never applied.
            InitializeComponent();
        }
    }
}
