/*
 * Passes when the current and new passwords differ, using the inherited inequality check, and
 * names both fields in its message.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Rule
{
    public class NewPasswordNotSameRule : PairValidationRuleInverted
    {
        public override string GetDescription(string fieldName)
        {
            return string.Format(AppResources.PairValidationRuleInverted, AppResources.CurrentPassword, AppResources.NewPassword);
        }
    }
}
