/*
 * Base for rules that require two fields to differ.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Rule
{
    public abstract class PairValidationRuleInverted : IPairValidationRule
    {
        public abstract string GetDescription(string fieldName);

        public virtual bool Validate(string textA, string textB)
        {
            // Uses ordinal inequality: two nulls count as equal and fail, while null and empty
            // differ and pass.
            return textA != textB;
        }
    }
}
