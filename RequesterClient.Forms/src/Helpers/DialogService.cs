/*
 * Implements the app's dialog service on top of Xamarin.Forms pages and the Rg popup plugin.
 * Alerts are marshalled to the main thread with BeginInvokeOnMainThread and bridged back to the
 * waiting caller through a TaskCompletionSource, so a caller on any thread can await the user's
 * answer. The action sheet and help overlay are pushed as popups onto the navigation of the main
 * page, which must be a NavigationPage. Login, incident filter and password guideline dialogs are
 * delegated to their own page classes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Security;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.CustomActionSheet;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Registration;
using SelmeVex.TeleService.RequesterClient.Forms.Views.SmartHelp;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Helpers
{
    public class DialogService : IDialogService
    {
        #region IDialogService implementation

        /// <summary>
        /// Uses the localized error title and OK label, so callers supply only the message.
        /// </summary>
        public Task ShowError(string message)
        {
            return ShowSingleButtonDialog(message, AppResources.ErrorPopupTitle, AppResources.LabelOk);
        }

        public async Task ShowSingleButtonDialog(string message, string title, string buttonText)
        {
            var tcs = new TaskCompletionSource<bool>();
            // The alert is shown on the main thread, and the returned task completes only after
            // the user dismisses it and the completion source is set.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.DisplayAlert(title, message, buttonText ?? AppResources.LabelOk);
                tcs.SetResult(true);
            });
            await tcs.Task;
        }

        /// <summary>
        /// Returns true when the confirm button is pressed and false for cancel. Null button texts
        /// fall back to the localized OK and Cancel labels.
        /// </summary>
        public async Task<bool> ShowTwoButtonDialog(string message, string title, string buttonConfirmText, string buttonCancelText)
        {
            var tcs = new TaskCompletionSource<bool>();
            var result = false;

            Device.BeginInvokeOnMainThread(async () =>
            {
                var res = await Application.Current.MainPage.DisplayAlert(title, message, buttonConfirmText ?? AppResources.LabelOk, buttonCancelText ?? AppResources.GeneralCancel);
                result = res;
                tcs.SetResult(result);
            });

            return await tcs.Task;
        }

        /// <summary>
        /// Shows a popup and returns the value of the selected key/value pair, or defaultValue when
        /// the sheet closes without a selection.
        /// </summary>
        public async Task<T> ShowActionSheet<T>(IDictionary<string, T> sheets, T defaultValue, string title = null)
        {
            var tcs = new TaskCompletionSource<T>();

            // A null title falls back to the localized default title in upper case.
            var page = new CustomActionSheet(title ?? AppResources.ActionSheetTitle.ToUpper(), sheets);
            EventHandler<object> itemSelectedHandler = null;
            // Each handler unsubscribes itself on its first call. TrySetResult lets whichever
            // comes first, a selection or the close, decide the result, and the later event is
            // then a no-op.
            itemSelectedHandler = (sender, item) =>
            {
                page.ItemSelected -= itemSelectedHandler;

                // The item arrives as an object and is cast to KeyValuePair<string, T>, so the
                // page must raise ItemSelected with entries of the given dictionary.
                tcs.TrySetResult(((KeyValuePair<string, T>)item).Value);
            };
            page.ItemSelected += itemSelectedHandler;
            EventHandler closedHandler = null;
            closedHandler = (sender, args) =>
            {
                page.Closed -= closedHandler;

                tcs.TrySetResult(defaultValue);
            };
            page.Closed += closedHandler;

            // The cast throws if the main page is some other page type. The null check covers only
            // a missing page or missing navigation.
            var navigationPage = (NavigationPage)Application.Current.MainPage;
            if (navigationPage?.Navigation == null)
                throw new System.Exception("Can't create ActionSheet. No navigation available");

            // Pushing the popup finishes before the user chooses, so the answer is awaited
            // separately through the completion source.
            await navigationPage.Navigation.PushPopupAsync(page);
            return await tcs.Task;
        }

        public Task<UserCredentials> ShowLoginDialog(string title, string description, string userHeaderText, string passwordHeaderText, string okButtonText = null, string buttonCancelText = null)
        {
            return CustomLoginDialog.ShowAsPopupAsync(title, description, userHeaderText, passwordHeaderText, okButtonText, buttonCancelText);
        }

        public Task<IncidentListFilter> ShowIncidentFilterDialog(IncidentListFilter filter = null)
        {
            return IncidentFilterDialog.ShowAsFlyoutAsync(filter);
        }

        public void ShowPasswordGuidelinesDialog()
        {
            PasswordGuidelinesDialog.Show();
        }

        /// <summary>
        /// The task completes once the overlay has been pushed, not when it is closed. If the main
        /// page is not a NavigationPage, it completes without showing anything. Exceptions raised
        /// while pushing are passed to the returned task.
        /// </summary>
        public Task ShowHelpOverlay(object filterTag)
        {
            var tcs = new TaskCompletionSource<bool>();

            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    if (Application.Current?.MainPage is NavigationPage navigationPage)
                    {
                        await navigationPage.Navigation.PushPopupAsync(new HelpOverlay(filterTag));

                        tcs.SetResult(true);
                    }
                    else
                    {
                        tcs.SetResult(false);
                    }
                }
                catch (System.Exception ex)
                {
                    tcs.SetException(ex);
                }
            });

            return tcs.Task;
        }

        #endregion
    }
}
