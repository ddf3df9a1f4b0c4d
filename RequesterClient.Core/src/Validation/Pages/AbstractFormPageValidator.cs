/*
 * Base for form-page validators. Each subclass's Validate builds a fresh list of
 * FailedFieldValidationResult, and the protected helpers append failures to it and return whether
 * their check passed. The two string methods turn a failure list into bulleted lines, taking each
 * message from the failed rule's GetDescription with its field name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelmeVex.TeleService.RequesterClient.Core.Validation.Rule;

namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Pages
{
    public abstract class AbstractFormPageValidator : IValidator
    {
        public abstract List<FailedFieldValidationResult> Validate();

        /// <summary>
        /// Puts newlines between bullet lines but none after the last. The Any check is needed
        /// because Aggregate without a seed throws on an empty sequence, so no failures yields an
        /// empty string.
        /// </summary>
        public string ValidateToString()
        {
            var results = Validate();
            if (results.Any())
            {
                return results.Select(x => "• " + x.FailedRule.GetDescription(x.FieldName)).Aggregate((x, y) => x + Environment.NewLine + y);
            }

            return string.Empty;
        }

        /// <summary>
        /// Unlike ValidateToString, every bullet line ends with a newline, including the last one.
        /// An empty list gives an empty string.
        /// </summary>
        public string GetValidationErrorMessage(List<FailedFieldValidationResult> failedValidations)
        {
            var message = string.Empty;

            foreach (var result in failedValidations)
            {
                message += "• " + result.FailedRule.GetDescription(result.FieldName) + Environment.NewLine;
            }

            return message;
        }

        /// <summary>
        /// Stops at the first failing rule, so each call adds at most one entry. An empty rules
        /// array returns true.
        /// </summary>
        protected bool ValidateSingleFieldFirstError(List<FailedFieldValidationResult> output, ISingleValidationRule[] rules, string text, string fieldName)
        {
            foreach (var rule in rules)
            {
                if (!rule.Validate(text))
                {
                    output.Add(new FailedFieldValidationResult(rule, fieldName));
                    return false;
                }
            }
            return true;
        }
        // ReSharper disable once SuggestBaseTypeForParameter
        protected bool ValidateSingleField(List<FailedFieldValidationResult> output, ISingleValidationRule[] rules, string text, string fieldName)
        {
            // Runs every rule even after one fails, so one field can add several entries. The
            // result is true only if none failed.
            var allValid = true;
            foreach (var rule in rules)
            {
                if (!rule.Validate(text))
                {
                    output.Add(new FailedFieldValidationResult(rule, fieldName));
                    allValid = false;
                }
            }

            return allValid;
        }

        /// <summary>
        /// Tests only for null and records the failure as a NotEmptyValidationRule, so an empty
        /// string counts as present.
        /// </summary>
        protected bool ValidateFieldNotNull(List<FailedFieldValidationResult> output, object value, string fieldName)
        {
            if (value != null)
            {
                return true;
            }

            output.Add(new FailedFieldValidationResult(new NotEmptyValidationRule(), fieldName));
            return false;
        }

        // ReSharper disable once SuggestBaseTypeForParameter
        protected bool ValidatePairOfFields(List<FailedFieldValidationResult> output, IPairValidationRule rule, string textA, string textB)
        {
            if (rule.Validate(textA, textB))
            {
                return true;
            }

            // The failure is stored under an empty field name rather than the name of either
            // field.
            output.Add(new FailedFieldValidationResult(rule, ""));
            return false;
        }
    }
}
