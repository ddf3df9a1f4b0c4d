/*
 * Extends the account data validator with optional brand and region checks. After the base rules
 * fill the result list, these two null checks append to it, but only when region validation was
 * requested at construction.
 */
using System.Collections.Generic;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using Remote.Sdk.Models;

namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Pages.Registration
{
    public class RegistrationPersonalDataValidator : AccountData.AccountDataValidator
    {
        private readonly bool shouldValidateRegion;

        public RealmData SelectedRegion { get; set; }

        public string SelectedBrand { get; set; }

        public RegistrationPersonalDataValidator(AccountModel accountModel, bool shouldValidateRegion) : base(accountModel)
        {
            this.shouldValidateRegion = shouldValidateRegion;
        }

        public override List<FailedFieldValidationResult> Validate()
        {
            var result = base.Validate();

            // Because of short-circuiting, the region is checked only when validation is enabled
            // and a brand is set, so at most one of these two failures is added.
            if (shouldValidateRegion && ValidateFieldNotNull(result, SelectedBrand, AppResources.RegistrationBrand))
            {
                ValidateFieldNotNull(result, SelectedRegion, AppResources.RegistrationRegion);
            }

            return result;
        }
    }
}
