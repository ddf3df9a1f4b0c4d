/*
 * Code-behind for a XAML-defined page view derived from PageView, with its markup compiled at
 * build time.
 */
using Xamarin.Forms.Xaml;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddParticipantPageView : PageView
    {
        public AddParticipantPageView()
        {
            // Builds the controls declared in the paired XAML; without this call none of them are
            // created.
            InitializeComponent();
        }
    }
}
