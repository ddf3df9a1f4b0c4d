using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    /// <summary>
    /// The result count line of the contact search: the empty-result text for 0, otherwise
    /// "1 result" or "n results".
    /// </summary>
    public class ContactSearchResultPluralConverter : GenericValueConverter<int, string>
    {
        public override string Convert(int value, object parameter, CultureInfo culture)
        {
            if (value == 0)
            {
                return AppResources.AddContactsEmptySearchResult;
            }

            return value == 1 ? "1 result" : string.Format(culture, "{0} results", value);
        }
    }
}
