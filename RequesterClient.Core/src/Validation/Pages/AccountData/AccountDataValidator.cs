using System.Collections.Generic;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Validation.Rule;

namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Pages.AccountData
{
    /// <summary>
    /// Checks the personal data shared by the account data page and the registration: names and
    /// company must be filled and not too long, the phone number must be valid.
    /// </summary>
    public class AccountDataValidator : AbstractFormPageValidator
    {
        private readonly AccountModel accountModel;

        public AccountDataValidator(AccountModel accountModel)
        {
            this.accountModel = accountModel;
        }

        /// <summary>
        /// Each field reports only its first failing rule, so it adds at most one entry.
        /// </summary>
        public override List<FailedFieldValidationResult> Validate()
        {
            var result = new List<FailedFieldValidationResult>();

            ISingleValidationRule notEmpty = new NotEmptyOrWhitespaceValidationRule();
            ISingleValidationRule tooLong = new TooLongValidationRule();
            ISingleValidationRule phone = new PhoneValidationRule();

            ValidateSingleFieldFirstError(result, new[] { notEmpty, tooLong }, accountModel.FirstName, AppResources.FirstName);
            ValidateSingleFieldFirstError(result, new[] { notEmpty, tooLong }, accountModel.LastName, AppResources.Surname);
            ValidateSingleFieldFirstError(result, new[] { notEmpty, tooLong }, accountModel.Company, AppResources.CompanyName);
            ValidateSingleFieldFirstError(result, new[] { phone }, accountModel.Phone, AppResources.PhoneNumber);

            return result;
        }
    }
}
