/*
 * A pill-shaped button with a fixed height of 44, a corner radius of half that, bold uppercase
 * text and a minimum width applied during measuring. IsBranded swaps the two brand colours between
 * text and background. The constructor applies the unbranded style, which matches the property's
 * default of false.
 */
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using System;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Component
{
    public class RoundedCornerButton : Button
    {
        private const int MinimumWidth = 220;

        private const int ButtonHeight = 44;

        public static readonly BindableProperty IsBrandedProperty = BindableProperty.Create(
            nameof(IsBranded),
            typeof(bool),
            typeof(RoundedCornerButton),
            false,
            BindingMode.OneWay,
            propertyChanged: HandleIsBrandedChanged);

        public RoundedCornerButton()
        {
            HorizontalOptions = LayoutOptions.Center;
            HeightRequest = ButtonHeight;
            // 44 / 2 = 22, so both ends are fully rounded.
            CornerRadius = ButtonHeight / 2;
            FontSize = 12;
            FontAttributes = FontAttributes.Bold;
            Padding = new Thickness(32.0, 0.0);
            StyleButton(ColorResources.BrandedTextColor, ColorResources.BrandPrimaryColor);
        }

        public bool ShouldEnforceMinimumWidth { get; set; } = true;

        public bool IsBranded
        {
            get { return (bool)GetValue(IsBrandedProperty); }
            set { SetValue(IsBrandedProperty, value); }
        }

        public override SizeRequest GetSizeRequest(double widthConstraint, double heightConstraint)
        {
            SizeRequest baseSizeRequest = base.GetSizeRequest(widthConstraint, heightConstraint);

            if (ShouldEnforceMinimumWidth)
            {
                // The minimum is capped by the space offered, e.g. a constraint of 300 gives 220
                // and widens a 150-wide request to 220, while a constraint of 180 gives 180.
                double enforcedWidth = Math.Min(widthConstraint, MinimumWidth);
                baseSizeRequest.Minimum = baseSizeRequest.Minimum.Width < enforcedWidth
                    ? new Size(enforcedWidth, baseSizeRequest.Minimum.Height)
                    : baseSizeRequest.Minimum;
                baseSizeRequest.Request = baseSizeRequest.Request.Width < enforcedWidth
                    ? new Size(enforcedWidth, baseSizeRequest.Request.Height)
                    : baseSizeRequest.Request;
            }

            return baseSizeRequest;
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == TextProperty.PropertyName)
            {
                // Assigning Text raises this handler again, but the value is already uppercase
                // then, and a BindableObject raises no change for an equal value, so the recursion
                // stops.
                Text = Text?.ToUpper();
            }
        }

        private static void HandleIsBrandedChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is RoundedCornerButton button))
            {
                return;
            }

            button.IsBranded = (bool)newValue;

            if (button.IsBranded)
            {
                // Branded means primary-colour text on a background in the branded text colour;
                // unbranded is the reverse.
                button.StyleButton(ColorResources.BrandPrimaryColor, ColorResources.BrandedTextColor);
            }
            else
            {
                button.StyleButton(ColorResources.BrandedTextColor, ColorResources.BrandPrimaryColor);
            }
        }

        private void StyleButton(Color textColor, Color backgroundColor)
        {
            BackgroundColor = backgroundColor;
            TextColor = textColor;
        }
    }
}
