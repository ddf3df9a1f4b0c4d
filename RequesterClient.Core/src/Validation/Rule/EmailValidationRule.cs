/*
 * Checks that text looks like an email address: a local part, an @, a domain, and a final dot
 * followed by two to ten letters.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using System.Text.RegularExpressions;

namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Rule
{
    public class EmailValidationRule : ISingleValidationRule
    {
        public string GetDescription(string fieldName)
        {
            return AppResources.EmailValidationRule;
        }

        public bool Validate(string text)
        {
            // Null or empty text fails before the regex runs.
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            const string validEmailRegex =
                @"^[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,10}$";
            return Regex.IsMatch(text, validEmailRegex, RegexOptions.IgnoreCase);
        }
    }
}
