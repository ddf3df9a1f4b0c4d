/*
 * Xamarin.Forms ViewCell holding a bindable selected-background color, which this cell stores but
 * never applies itself.
 */
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Component
{
    public class ActionSheetViewCell : ViewCell
    {
        /// <summary>
        /// Defaults to Color.Default and binds one-way, source to cell.
        /// </summary>
        public static readonly BindableProperty SelectedBackgroundColorProperty =  BindableProperty.Create(nameof(SelectedBackgroundColor), typeof(Color), typeof(ActionSheetViewCell), Color.Default, BindingMode.OneWay);

        public Color SelectedBackgroundColor
        {
            get => (Color)GetValue(SelectedBackgroundColorProperty);
            set => SetValue(SelectedBackgroundColorProperty, value);
        }
    }
}
