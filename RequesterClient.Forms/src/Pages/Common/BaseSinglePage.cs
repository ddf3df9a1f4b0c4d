/*
 * Base for pages whose Content is a PageView. It forwards page appearing and disappearing to that
 * view's hooks after the base handling, and ignores any other content.
 */
using SelmeVex.TeleService.RequesterClient.Core.ViewModel;
using Rg.Plugins.Popup.Services;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Common
{
    public abstract class BaseSinglePage : BasePage
    {
        protected override void OnAppearing()
        {
            base.OnAppearing();

            (Content as PageView)?.CustomOnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            (Content as PageView)?.CustomOnDisappearing();
        }
    }
}
