/*
 * Tablet counterpart page view on PageView whose entire setup is loading its paired XAML layout at
 * construction; RECS0108 warnings are silenced here.
 */
#pragma warning disable RECS0108 // Warns about static fields in generic types
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.MainPage.Tablet
{
    public partial class IncidentsInitialPageView : PageView
    {
        public IncidentsInitialPageView()
        {
            // Builds the elements the XAML declares; code added to this constructor that reads
            // named elements must come after this call.
            InitializeComponent();
        }
    }
}
