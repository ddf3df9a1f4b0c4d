/*
 * Code-behind for a PageView whose layout lives in its XAML markup, which the attribute compiles
 * at build time.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LicenseListPageView : PageView
    {
        public LicenseListPageView()
        {
            // Builds the controls declared in the XAML; without it the page would show nothing.
            InitializeComponent();
        }
    }
}
