/*
 * Shows the selected realm's region, or the default registration region text when no realm is set.
 */
using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using Remote.Sdk.Models;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class RegistrationRegionConverter: GenericValueConverter<RealmData,string> {
        public override string Convert(RealmData value, object parameter, CultureInfo culture) => value != null ? value.Region : AppResources.DefaultRegistrationRegionValue;
    }
}
