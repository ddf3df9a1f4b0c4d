/*
 * Code-behind for a compiled-XAML page built on the shared PageView base.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IncidentDetailPageView : Pages.Common.PageView
    {
        public IncidentDetailPageView()
        {
            // Builds the controls declared in the page's XAML; named elements are unset until this
            // runs.
            InitializeComponent();
        }
    }
}
