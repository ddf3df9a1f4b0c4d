/*
 * Two rules that both require identical, non-empty password entries through the base equality
 * check and share one message; only their type names tell them apart.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Rule
{
    public class PasswordConfirmationSameRule : PairValidationRule
    {
        public override string GetDescription(string fieldName)
        {
            return AppResources.PasswordPairValidationRule;
        }
    }

    public class PasswordsPairValidationRule : PairValidationRule
    {
        public override string GetDescription(string fieldName)
        {
            return AppResources.PasswordPairValidationRule;
        }
    }
}
