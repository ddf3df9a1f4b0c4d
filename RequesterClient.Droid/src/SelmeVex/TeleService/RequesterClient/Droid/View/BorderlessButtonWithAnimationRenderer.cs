using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using Xamarin.Forms.Platform.Android.FastRenderers;
using Color = Android.Graphics.Color;
using XFButton = Xamarin.Forms.Button;

namespace SelmeVex.TeleService.RequesterClient.Droid.View
{
    /// <inheritdoc cref="SelmeVex.TeleService.RequesterClient.Forms.Views.ButtonRenderer" />
    /// <summary>
    /// Renderer for borderless borders on alert page
    /// Xamarin have text color and pressed like transparency animation on default. but we need rounded corner and animation
    /// </summary>
    public class BorderlessButtonWithAnimationRenderer : ButtonRenderer
    {
        /// <param name="context">The context.</param>
        /// <inheritdoc/>
        public BorderlessButtonWithAnimationRenderer(Context context)
            : base(context)
        {
        }

        /// <inheritdoc cref="OnElementChanged" />
        protected override void OnElementChanged(global::Xamarin.Forms.Platform.Android.ElementChangedEventArgs<XFButton> e)
        {
            base.OnElementChanged(e);
            var button = this.Control;
            if (button != null)
            {
                var stateListDrawable = new StateListDrawable();
                // Alpha 51 is about 20% of 255, so the brand colour appears as a faint tint while
                // the button is pressed.
                var animationColor = Color.ParseColor(ColorStrings.BrandPrimaryColor);
                animationColor.A = 51;
                var pressedDrawable = new ColorDrawable(animationColor);
                // States are matched in the order added, so the empty state set must stay last as
                // the catch-all. Moved earlier, it would hide the pressed tint.
                stateListDrawable.AddState(new int[] { global::Android.Resource.Attribute.StatePressed }, pressedDrawable);
                stateListDrawable.AddState(new int[] { global::Android.Resource.Attribute.StateFocused }, pressedDrawable);
                // An empty state set matches every state, giving a transparent background when the
                // button is neither pressed nor focused.
                stateListDrawable.AddState(new int[] { }, new ColorDrawable(Color.Transparent));
                button.Background = stateListDrawable;
            }
        }
    }
}
