/*
 * Pairs a validation rule that failed with the name of the field it was checked against; the field
 * name is an empty string when none is given.
 */
using SelmeVex.TeleService.RequesterClient.Core.Validation.Rule;

namespace SelmeVex.TeleService.RequesterClient.Core.Validation
{
    public class FailedFieldValidationResult
    {
        public IValidationRule FailedRule { get; }

        public string FieldName { get; }

        public FailedFieldValidationResult(IValidationRule failedRule, string fieldName = "")
        {
            FailedRule = failedRule;
            FieldName = fieldName;
        }
    }
}
