/*
 * Settings page code-behind: a PageView whose constructor only builds the page from its
 * build-time-compiled XAML.
 */
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : PageView
    {
		#region -------------------- Constructor --------------------

        public SettingsPage()
        {
            // Creates the controls declared in the XAML; any code that uses named elements must
            // run after this call.
            InitializeComponent();
         }

		#endregion
    }
}
