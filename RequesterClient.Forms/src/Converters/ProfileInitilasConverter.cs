/*
 * Builds uppercase initials from the first and last name, or "?" when the profile or its Name is
 * missing.
 */
using System;
using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class ProfileInitilasConverter : GenericValueConverter<ProfileModel, string> {
        public override string Convert(ProfileModel value, object parameter, CultureInfo culture) {
            if (string.IsNullOrEmpty(value?.Name))
                return "?";

            return GetInitial(value.FirstName) + GetInitial(value.LastName);

            string GetInitial(string name) {
                if (string.IsNullOrEmpty(name)) return string.Empty;

                // Text elements keep surrogate pairs and combining marks together, so an initial
                // isn't cut in half; for example "émile" gives "É".
                var characterEnumerator = StringInfo.GetTextElementEnumerator(name);
                if (!characterEnumerator.MoveNext()) return string.Empty;

                return characterEnumerator.GetTextElement().ToUpperInvariant();
            }
        }
    }
}
