/*
 * Routes the back button through a fixed chain. The top popup is closed first; otherwise the press
 * goes to the view model of the current page's content, then to the page's own view model, and
 * finally to default navigation. Returning true at any step consumes the press, which leaves the
 * page stack untouched so the view model decides what back means.
 */
using System.Linq;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.CustomActionSheet;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Common
{
    public class NavigationPage : Xamarin.Forms.NavigationPage
    {
        public NavigationPage(Xamarin.Forms.Page page) : base(page)
        {
        }

        protected override bool OnBackButtonPressed()
        {
            if (PopupNavigation.Instance.PopupStack.Any())
            {
                var popup = PopupNavigation.Instance.PopupStack.Last();
                PopupNavigation.Instance.RemovePageAsync(popup);

                // Only action sheets get a closed notification; other popups are just removed.
                if (popup is CustomActionSheet.CustomActionSheet actionSheet)
                    actionSheet.InvokeClosed();

                return true;
            }

            if (CurrentPage is SplitPage splitPage)
            {
                if (splitPage.Detail?.BindingContext is BaseViewModel dataContext)
                {
                    dataContext.BackButtonPressed();
                    return true;
                }
                
                // Master is asked only when Detail has no BaseViewModel context, for example when
                // no detail is shown.
                if (splitPage.Master?.BindingContext is BaseViewModel masterContext)
                {
                    masterContext.BackButtonPressed();
                    return true;
                }
            }

            if (CurrentPage is BaseSinglePage singlePage)
            {
                if (singlePage.Content?.BindingContext is BaseViewModel dataContext)
                {
                    dataContext.BackButtonPressed();
                    return true;
                }
            }

            if (CurrentPage.BindingContext is BaseViewModel baseContext)
            {
                baseContext.BackButtonPressed();
                return true;
            }

            return base.OnBackButtonPressed();
        }
    }
}
