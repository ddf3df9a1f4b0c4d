/*
 * A Button whose corner radius is set through a bindable int property; each change to that
 * property is copied into the button's own CornerRadius.
 */
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views
{
    public class RoundButton : Button
    {
        public static readonly BindableProperty FixedCornerRadiusProperty = BindableProperty.Create(nameof(FixedCornerRadius),
            typeof (int),
            typeof (RoundButton),
            -1,
            BindingMode.OneWay,
            propertyChanged: HandleCornerRadiusChanged);

        private static void HandleCornerRadiusChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            // If the property is set on anything other than a RoundButton, nothing happens.
            if (!(bindable is RoundButton b))
            {
                return;
            }
            // This runs only on a change, so the default of -1 never reaches CornerRadius until a
            // value is set.
            b.CornerRadius = (int) newvalue;
        }

        public int FixedCornerRadius
        {
            get { return (int) GetValue(FixedCornerRadiusProperty); }
            set { SetValue(FixedCornerRadiusProperty, value);}
        }
    }
}
