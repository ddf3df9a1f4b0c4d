// Stand-in for Rg.Plugins.Popup's PopupPage (not served here): a page shown over the current page, kept in PopupNavigation.Instance.PopupStack.
// Seam: SendBackgroundClickAsync() is what a device stand-in calls for a tap outside the popup's content.
using System.Threading.Tasks;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    /// <summary>
    /// A page pushed with <see cref="PopupNavigation"/> instead of the page navigation; the page
    /// beneath stays current. Appearing and Disappearing are raised when it is pushed and removed.
    /// </summary>
    public class PopupPage : ContentPage
    {
        public static readonly BindableProperty AnimationProperty =
            BindableProperty.Create(nameof(Animation), typeof(BaseAnimation), typeof(PopupPage));

        public static readonly BindableProperty CloseWhenBackgroundIsClickedProperty =
            BindableProperty.Create(nameof(CloseWhenBackgroundIsClicked), typeof(bool), typeof(PopupPage), true);

        /// <summary>
        /// How the popup comes in and goes out; the stand-in keeps it for the device to play.
        /// </summary>
        public BaseAnimation Animation
        {
            get => (BaseAnimation)GetValue(AnimationProperty);
            set => SetValue(AnimationProperty, value);
        }

        /// <summary>
        /// What <see cref="OnBackgroundClicked"/> answers by default; true closes the popup.
        /// </summary>
        public bool CloseWhenBackgroundIsClicked
        {
            get => (bool)GetValue(CloseWhenBackgroundIsClickedProperty);
            set => SetValue(CloseWhenBackgroundIsClickedProperty, value);
        }

        /// <summary>
        /// A tap outside the content: asks <see cref="OnBackgroundClicked"/> and, on true, removes
        /// the popup from the stack. Returns whether it was removed.
        /// </summary>
        public async Task<bool> SendBackgroundClickAsync()
        {
            if (!OnBackgroundClicked())
            {
                return false;
            }

            await PopupNavigation.Instance.RemovePageAsync(this);
            return true;
        }

        /// <summary>
        /// Returns true to close the popup after a tap outside its content.
        /// </summary>
        protected virtual bool OnBackgroundClicked()
        {
            return CloseWhenBackgroundIsClicked;
        }
    }
}
