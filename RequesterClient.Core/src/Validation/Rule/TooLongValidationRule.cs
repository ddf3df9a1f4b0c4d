/*
 * Caps text length at a limit set per instance, by default 100 characters.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Rule
{
    public class TooLongValidationRule : ISingleValidationRule
    {
        public const int MaxSymbols = 100;

        private readonly int maxLength;

        public TooLongValidationRule(int maxLength = MaxSymbols)
        {
            this.maxLength = maxLength;
        }

        public string GetDescription(string fieldName)
        {
            return string.Format(AppResources.TooLongValidationRule, fieldName, maxLength);
        }

        public bool Validate(string text)
        {
            // Null or empty text passes, leaving required-field checks to other rules.
            if (string.IsNullOrEmpty(text))
            {
                return true;
            }

            // With the default limit, 100 characters pass and 101 fail.
            return text.Length <= maxLength;
        }
    }
}
