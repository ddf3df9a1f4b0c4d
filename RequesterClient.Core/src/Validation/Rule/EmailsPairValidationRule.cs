/*
 * Checks that two email entries are the same address regardless of letter case, so a confirmation
 * field can be matched against the first entry.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using System;

namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Rule
{
    public class EmailsPairValidationRule : PairValidationRule
    {
        public override string GetDescription(string fieldName)
        {
            return AppResources.EmailPairValidationRule;
        }

        public override bool Validate(string textA, string textB)
        {
            // If either entry is null or empty the check fails, so two blank fields never count as
            // matching.
            if (string.IsNullOrEmpty(textA) || string.IsNullOrEmpty(textB))
            {
                return false;
            }

            return string.Equals(textA.ToLower(), textB.ToLower(), StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
