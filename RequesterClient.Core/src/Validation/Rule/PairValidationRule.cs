/*
 * Base for rules that require two fields to hold identical, non-empty text.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Rule
{
    public abstract class PairValidationRule : IPairValidationRule
    {
        public abstract string GetDescription(string fieldName);

        public virtual bool Validate(string textA, string textB)
        {
            if (string.IsNullOrEmpty(textA) || string.IsNullOrEmpty(textB))
            {
                return false;
            }

            // String.Equals here is ordinal and case-sensitive, so Abc and abc do not match.
            return textA.Equals(textB);
        }
    }
}
