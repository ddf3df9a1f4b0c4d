/*
 * Requires a password of at least ten characters and words its message by whether a field name is
 * given.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Rule
{
    public class PasswordValidationRule : ISingleValidationRule
    {
        public const int MinSymbols = 10;

        public string GetDescription(string fieldName)
        {
            // Without a field name the generic password text is used; with one, the field-length
            // text names the field.
            return string.IsNullOrEmpty(fieldName)
                ? string.Format(AppResources.PasswordValidationRule, MinSymbols)
                : string.Format(AppResources.FieldLengthValidationRule, fieldName, MinSymbols);
        }

        public bool Validate(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // Nine characters fail, ten pass.
            return text.Length >= MinSymbols;
        }
    }
}
