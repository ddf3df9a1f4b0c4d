/*
 * Code-behind whose constructor builds this page from compiled XAML.
 */
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IncidentCreationPageView
    {
        public IncidentCreationPageView()
        {
            // Named XAML elements stay null until this runs.
            InitializeComponent();
        }
    }
}
