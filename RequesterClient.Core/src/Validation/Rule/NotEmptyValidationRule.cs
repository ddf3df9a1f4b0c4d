/*
 * Requires at least one character of any kind, so unlike the whitespace rule a single space
 * passes.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Rule
{
    public class NotEmptyValidationRule : ISingleValidationRule
    {
        private const int MinSymbols = 0;

        public string GetDescription(string fieldName)
        {
            return string.Format(AppResources.NotEmptyValidationRule, fieldName);
        }

        public bool Validate(string text)
        {
            // For null, the lifted comparison null > 0 is false, so null fails.
            return text?.Length > MinSymbols;
        }
    }
}
