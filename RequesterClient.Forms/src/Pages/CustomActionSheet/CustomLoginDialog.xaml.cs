/*
 * Shows a popup asking for a username and password, and returns a task that completes with the
 * entered credentials or with null when the user backs out. The static entry point creates the
 * completion source, returns its task at once, and builds and pushes the dialog on the main
 * thread. Each close path calls TrySetResult on that shared source, so only the first outcome
 * counts and later calls do nothing.
 */
using System;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using SelmeVex.TeleService.RequesterClient.Core.Security;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.CustomActionSheet
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CustomLoginDialog
    {
        /// <summary>
        /// Shared by all close handlers, and the first result set is the one the caller receives.
        /// </summary>
        private readonly TaskCompletionSource<UserCredentials> taskCompletionSource;

        public static Task<UserCredentials> ShowAsPopupAsync(string title, string description, string usernamePlaceholder, string passwordPlaceholder, string okButtonText = null, string cancelButtonText = null)
        {
            var tcs = new TaskCompletionSource<UserCredentials>();
            Device.BeginInvokeOnMainThread(async () =>
            {
                var customLoginDialog = new CustomLoginDialog(tcs, title, description, usernamePlaceholder, passwordPlaceholder, okButtonText, cancelButtonText);
                await PopupNavigation.Instance.PushAsync(customLoginDialog);
            });
            return tcs.Task;
        }

        private CustomLoginDialog(TaskCompletionSource<UserCredentials> taskCompletionSource, string title, string description, string usernamePlaceholder, string passwordPlaceholder, string okButtonText, string cancelButtonText)
        {
            InitializeComponent();

            TitleLabel.Text = title;
            DescriptionLabel.Text = description;
            UserName.HeadingText = usernamePlaceholder;
            Password.HeadingText = passwordPlaceholder;
            // Finishing input in the password field acts like tapping OK.
            Password.EntryCompletedCommand = new SafeCommand(() => OkButton_OnClicked(OkButton, EventArgs.Empty));

            // A null argument keeps the button text defined in the XAML.
            OkButton.Text = okButtonText ?? OkButton.Text;
            CancelButton.Text = cancelButtonText ?? CancelButton.Text;

            this.taskCompletionSource = taskCompletionSource;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Catches closes from any path; after OK or Cancel the result is already set, so this
            // null is ignored.
            taskCompletionSource?.TrySetResult(null);
        }

        protected override bool OnBackButtonPressed()
        {
            taskCompletionSource.TrySetResult(null);
            return base.OnBackButtonPressed();
        }

        protected override bool OnBackgroundClicked()
        {
            taskCompletionSource.TrySetResult(null);
            return base.OnBackgroundClicked();
        }

        private async void OkButton_OnClicked(object sender, EventArgs e)
        {
            // Blocks submission only when both fields are empty, so a username without a password
            // is accepted.
            if (string.IsNullOrEmpty(UserName.EntryText) && string.IsNullOrEmpty(Password.EntryText))
            {
                return;
            }

            // The result is set before popping, so the null from OnDisappearing cannot win.
            taskCompletionSource.TrySetResult(new UserCredentials(UserName.EntryText, Password.EntryText, 0));
            await PopupNavigation.Instance.PopAsync();
        }

        private async void CancelButton_OnClicked(object sender, EventArgs e)
        {
            taskCompletionSource.TrySetResult(null);
            await PopupNavigation.Instance.PopAsync();
        }
    }
}
