/*
 * Android button renderer that shows a disabled button's text at 40% opacity of its normal colour.
 * OnElementChanged captures the normal text colour and derives the dimmed one from it. Both
 * OnElementChanged and every IsEnabled change then call SetButtonDisabledState, which picks
 * between the two colours.
 */
using System.ComponentModel;
using Android.Content;
using Android.Graphics;
using SelmeVex.TeleService.RequesterClient.Forms.Views;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Platform.Android.FastRenderers;
using XFColor = Xamarin.Forms.Color;

namespace SelmeVex.TeleService.RequesterClient.Droid.View.Component
{
    /// <inheritdoc cref="SelmeVex.TeleService.RequesterClient.Forms.Views.ButtonRenderer" />
    public class ButtonRenderer : Xamarin.Forms.Platform.Android.FastRenderers.ButtonRenderer
    {
        /// <summary>
        /// Alpha of the disabled colour on the 0–1 scale of Xamarin.Forms Color; for example, a
        /// normal colour (0.2, 0.4, 0.6, 1) becomes (0.2, 0.4, 0.6, 0.4).
        /// </summary>
        private const double TransparencyFactor = 0.4;
        private XFColor baseTextColor;
        private XFColor disabledTextColor;

        /// <param name="context">The context.</param>
        /// <inheritdoc/>
        public ButtonRenderer(Context context)
            : base(context)
        {
        }

        /// <inheritdoc cref="OnElementChanged" />
        protected override void OnElementChanged(global::Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Xamarin.Forms.Button> e)
        {
            base.OnElementChanged(e);

            if (Control == null || Element == null) return;
            // When the element leaves TextColor at its default, the native widget's default text
            // colour is read and converted, so the dimmed variant matches what the platform
            // actually draws.
            baseTextColor = Element.TextColor.IsDefault ? new Color(Control.TextColors.DefaultColor).ToColor() : Element.TextColor;
            disabledTextColor = new XFColor(baseTextColor.R, baseTextColor.G, baseTextColor.B, TransparencyFactor);
            SetButtonDisabledState();
        }

        /// <inheritdoc cref="OnElementPropertyChanged" />
        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (Control == null || Element == null) return;

            if (e.PropertyName == Xamarin.Forms.VisualElement.IsEnabledProperty.PropertyName)
            {
                SetButtonDisabledState();
            }
        }

        private void SetButtonDisabledState()
        {
            Control.SetTextColor(Element.IsEnabled ? baseTextColor.ToAndroid() : disabledTextColor.ToAndroid());
        }
    }
}
