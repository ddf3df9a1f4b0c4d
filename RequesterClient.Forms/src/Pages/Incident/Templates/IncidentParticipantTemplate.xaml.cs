/*
 * Supplies a list or table cell for incident participants, whose layout is defined in XAML
 * compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IncidentParticipantTemplate : ViewCell
    {
        public IncidentParticipantTemplate()
        {
            // Builds the cell's XAML-declared views; without this call the cell shows nothing.
            InitializeComponent();
        }
    }
}
