/*
 * Code-behind for a page view whose layout comes from its paired XAML, compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IncidentParticipantsPageView : PageView
    {
        public IncidentParticipantsPageView()
        {
            // Creates the controls declared in XAML, so it must run before any of them are
            // touched.
            InitializeComponent();
        }
    }
}
