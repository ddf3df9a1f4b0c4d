/*
 * Chooses the favourite marker image for a contact: a true flag shows the selected image and false
 * the unselected one.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using System;
using System.Globalization;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    public class ContactFavouriteToImageConverter : GenericValueConverter<bool, string>
    {
        public override string Convert(bool value, object parameter, CultureInfo culture)
        {
            var result = (bool)value
                ? ImageResources.ContactFavouriteSelected
                : ImageResources.ContactFavouriteUnselected;

            return result;
        }
    }
}
