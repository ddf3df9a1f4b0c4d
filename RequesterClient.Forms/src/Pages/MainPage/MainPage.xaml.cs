/*
 * Builds the main tabbed page, whose tabs and layout come from its XAML markup, on top of
 * ReselectableTabbedPage.
 */
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Header;
using SelmeVex.TeleService.RequesterClient.Forms.Views.Component;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Views.SmartHelp;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.Xaml;
using Page = Xamarin.Forms.Page;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.MainPage
{
    public partial class MainPage : ReselectableTabbedPage
    {
        public MainPage()
        {
            // Loads the XAML part of this partial class; named elements declared there stay null
            // until this call has run.
            InitializeComponent ();
        }
    }
}
