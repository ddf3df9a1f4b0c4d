/*
 * Shows password guidelines as a popup over the current page through the Rg.Plugins.Popup
 * navigation stack. Callers open it with the static Show, which queues creation and push on the
 * main thread. The close button or a downward swipe pops it, and an upward swipe animates a grid
 * row's star height down to zero.
 */
using System;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Registration
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PasswordGuidelinesDialog : PopupPage
    {
        /// <summary>
        /// Returns before the dialog appears, because the push is queued on the main thread and not
        /// awaited.
        /// </summary>
        public static void Show()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                var dialog = new PasswordGuidelinesDialog();
                Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(dialog);
            });
        }

        /// <summary>
        /// Private, so other classes can only open the dialog through Show.
        /// </summary>
        PasswordGuidelinesDialog()
        {
            InitializeComponent();
        }

        async void CloseButtonClickHandler(object sender, EventArgs e)
        {
            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync();
        }

        async void SwipedHandler(object sender, SwipedEventArgs e)
        {
            if (e.Direction == SwipeDirection.Up) {
                // Collapse the spacer row so the dialog takes up the whole screen
                Animation anim = new Animation(
                    (newHeight) => SpacerRow.Height = new GridLength(newHeight, GridUnitType.Star),
                    SpacerRow.Height.Value, new GridLength(0, GridUnitType.Star).Value, Easing.SinInOut
                );
                // Runs on this page under that handle name, at 16 ms per frame over 250 ms.
                anim.Commit(
                    this,
                    "rowHeightAnimation",
                    16,
                    250
                );
            } else if (e.Direction == SwipeDirection.Down) {
                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync();
            }
        }
    }
}
