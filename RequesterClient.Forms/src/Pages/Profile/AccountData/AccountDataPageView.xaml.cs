/*
 * Code-behind for a Xamarin.Forms page whose XAML is compiled at build time; its constructor only
 * loads that markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Views.Component;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.AccountData;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Profile.AccountData
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AccountDataPageView
    {
        public AccountDataPageView()
        {
            // InitializeComponent builds the controls declared in the XAML; named elements stay
            // null until it runs, so constructor setup must come after it.
            InitializeComponent();
        }
    }
}
