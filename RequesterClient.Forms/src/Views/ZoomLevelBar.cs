/*
 * Keeps ZoomLevel, a slider and two step buttons in agreement. The slider's Value is bound two-way
 * to ZoomLevel, and each button adds plus or minus 0.5 to ZoomLevel. The property's coerceValue
 * clamps every value into the range 1 to 4.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views
{
    /// <summary>
    /// Zoom out button, slider and zoom in button setting ZoomLevel between 1 and 4.
    /// </summary>
    public class ZoomLevelBar : ContentView
    {
        public const double MinimumZoomLevel = 1;
        public const double MaximumZoomLevel = 4;
        private const double ZoomStep = 0.5;

        /// <summary>
        /// The clamp catches steps past either end. For example, 3.75 + 0.5 = 4.25 is stored as 4,
        /// and 1.25 - 0.5 = 0.75 is stored as 1.
        /// </summary>
        public static readonly BindableProperty ZoomLevelProperty =
            BindableProperty.Create(nameof(ZoomLevel), typeof(double), typeof(ZoomLevelBar), MinimumZoomLevel, BindingMode.TwoWay,
                coerceValue: (bindable, value) => System.Math.Max(MinimumZoomLevel, System.Math.Min(MaximumZoomLevel, (double)value)));

        public ZoomLevelBar()
        {
            // Maximum must be set before Minimum. Slider rejects a Minimum that is not below the
            // current Maximum, and the default Maximum of 1 would make Minimum = 1 throw.
            var slider = new Slider
            {
                Maximum = MaximumZoomLevel,
                Minimum = MinimumZoomLevel,
                WidthRequest = 160,
                VerticalOptions = LayoutOptions.Center,
                AutomationId = "zoomBar_zoomLevel_slider"
            };
            // The slider's range matches the clamp, so moving it never yields a value the coerce
            // would change.
            slider.SetBinding(Slider.ValueProperty, new Binding(nameof(ZoomLevel), BindingMode.TwoWay, source: this));

            Content = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    CreateButton(ImageResources.IconZoomOut, -ZoomStep, "zoomBar_zoomOut_button"),
                    slider,
                    CreateButton(ImageResources.IconZoomIn, ZoomStep, "zoomBar_zoomIn_button")
                }
            };
        }

        public double ZoomLevel
        {
            get => (double)GetValue(ZoomLevelProperty);
            set => SetValue(ZoomLevelProperty, value);
        }

        private View CreateButton(string image, double step, string automationId)
        {
            return new ImageButton
            {
                Source = image,
                BackgroundColor = Color.Transparent,
                WidthRequest = 32,
                HeightRequest = 32,
                VerticalOptions = LayoutOptions.Center,
                AutomationId = automationId,
                Command = new Command(() => ZoomLevel += step)
            };
        }
    }
}
