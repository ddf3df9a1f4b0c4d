/*
 * Backs a XAML page whose markup is compiled at build time and loaded on construction.
 */
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IncidentPageView : Common.PageView
    {
        public IncidentPageView()
        {
            // Builds the controls declared in the page's XAML.
            InitializeComponent();
        }
    }
}
