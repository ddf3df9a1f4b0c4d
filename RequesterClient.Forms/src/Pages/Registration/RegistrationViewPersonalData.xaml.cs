/*
 * Code-behind for a registration page whose XAML is compiled ahead of time; it only loads that
 * markup when constructed.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Registration;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Views.Component;
using Remote.Sdk.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Registration
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegistrationViewPersonalData
    {
        public RegistrationViewPersonalData()
        {
            // InitializeComponent builds the elements defined in the XAML, and named elements stay
            // null until it has run, so any setup added to this constructor must come after this
            // call.
            InitializeComponent();
        }
    }
}
