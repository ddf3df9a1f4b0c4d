/*
 * Accepts a phone number written as an optional leading plus followed by 2 to 100 digits and
 * nothing else.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using System.Text.RegularExpressions;

namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Rule
{
    public class PhoneValidationRule : ISingleValidationRule
    {
        public string GetDescription(string fieldName)
        {
            return AppResources.PhoneValidationRule;
        }

        public bool Validate(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // For example, +49 passes, +4 has only one digit and fails, and 12 34 fails because of
            // the space.
            const string validPhoneRegex = @"^\+?\d{2,100}$";
            return Regex.IsMatch(text, validPhoneRegex, RegexOptions.IgnoreCase);
        }
    }
}
