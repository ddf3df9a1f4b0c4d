/*
 * When the flag is true, collapses a grid row to zero absolute height. Otherwise the row gets one
 * star and takes the remaining space.
 */
using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Enums;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class PairWithGlassesRowHeightConverter : GenericValueConverter<bool, GridLength> {
        public override GridLength Convert(bool value, object parameter, CultureInfo culture) => value ? 
            new GridLength(0, GridUnitType.Absolute) : 
            new GridLength(1, GridUnitType.Star);
    }
}
