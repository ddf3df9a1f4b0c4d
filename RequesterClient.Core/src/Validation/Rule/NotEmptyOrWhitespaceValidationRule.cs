/*
 * Requires text with at least one non-whitespace character; null, empty and all-space input such
 * as three spaces all fail.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Rule
{
    public class NotEmptyOrWhitespaceValidationRule : ISingleValidationRule
    {
        public string GetDescription(string fieldName)
        {
            return string.Format(AppResources.NotEmptyValidationRule, fieldName);
        }

        public bool Validate(string text)
        {
            return !string.IsNullOrWhiteSpace(text);
        }
    }
}
