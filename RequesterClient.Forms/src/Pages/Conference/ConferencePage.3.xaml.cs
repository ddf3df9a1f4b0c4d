/*
 * Builds the item template for remote peers: each RemotePeerView it creates gets a tap recognizer.
 * That recognizer's command is bound through the "Locator" resource to
 * ConferencePage.RemotePeerSelectedCommand, and its parameter is the view's own binding context.
 */
using SelmeVex.TeleService.RequesterClient.Core.Model;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Conference;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Interaction;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using SelmeVex.TeleService.RequesterClient.Forms.Views;
using SelmeVex.TeleService.RequesterClient.Forms.Views.Notifications;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Conference
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConferencePage : BasePage
    {
        private DataTemplate CreateRemotePeerTemplate()
        {
            object locator = null;
            // The page's own resources are checked first, then the application's; if
            // Application.Current is null, locator stays null.
            if (Resources == null || !Resources.TryGetValue("Locator", out locator))
            {
                locator = Application.Current?.Resources["Locator"];
            }

            // The locator is resolved once, when the template is built, and every view the factory
            // creates shares that captured object.
            return new DataTemplate(() =>
            {
                var view = new RemotePeerView();
                var tap = new TapGestureRecognizer();
                tap.SetBinding(TapGestureRecognizer.CommandProperty,
                    new Binding("ConferencePage.RemotePeerSelectedCommand", source: locator));
                // The path "." binds to the view's BindingContext, so the tapped peer's item is
                // passed as the command parameter.
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                view.GestureRecognizers.Add(tap);
                return view;
            });
        }
    }
}
