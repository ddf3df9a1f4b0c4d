using GalaSoft.MvvmLight.Ioc;
using SelmeVex.TeleService.RequesterClient.Core;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Settings;
using SelmeVex.TeleService.RequesterClient.Forms.ConferenceMedia;
using SelmeVex.TeleService.RequesterClient.Forms.Helpers;
using SelmeVex.TeleService.RequesterClient.Forms.Navigation;

namespace SelmeVex.TeleService.RequesterClient.Forms
{
    /// <summary>
    /// Setup shared by the Xamarin.Forms apps: registers the Forms navigation, dialogs and
    /// conference layout. The platform setup registers its own services and supplies the logger
    /// and asset loader.
    /// </summary>
    public abstract class FormsAppSetup : AppSetup
    {
        protected override void InitializeFormsIoc()
        {
            SimpleIoc.Default.Register<INavigationServiceAsync, GenericNavigationService>();
            SimpleIoc.Default.Register<IDialogService, DialogService>();
            SimpleIoc.Default.Register<IConferenceLayout, FormsConferenceLayout>();
            SimpleIoc.Default.Register<IUISettings, UISettings>();
        }
    }
}
