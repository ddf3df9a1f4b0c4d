/*
 * Checks the registration account fields. Email and password each run their own rule, and each
 * confirmation field is compared with its primary only when that primary passed. Results come in
 * order: email, password, email pair, password pair.
 */
using System.Collections.Generic;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Validation.Rule;

namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Pages.Registration
{
    public class RegistrationAccountDataValidator : AbstractFormPageValidator
    {
        private readonly AccountModel accountModel;

        public RegistrationAccountDataValidator(AccountModel accountModel)
        {
            this.accountModel = accountModel;
        }

        public override List<FailedFieldValidationResult> Validate()
        {
            var result = new List<FailedFieldValidationResult>();

            ISingleValidationRule emailRule = new EmailValidationRule();
            ISingleValidationRule passwordRule = new PasswordValidationRule();

            var emailIsValid = ValidateSingleField(result, new[] { emailRule }, accountModel.Email, AppResources.EmailAddress);
            var passwordIsValid = ValidateSingleField(result, new[] { passwordRule }, accountModel.Password, AppResources.Password);

            // Skipping the pair check for an invalid email keeps a mismatch message from being
            // added on top of the format error.
            if (emailIsValid)
            {
                IPairValidationRule emailConfirmationRule = new EmailsPairValidationRule();
                ValidatePairOfFields(result, emailConfirmationRule, accountModel.Email, accountModel.EmailConfirmation);
            }

            // In the same way, the password confirmation is compared only once the password itself
            // passed PasswordValidationRule.
            if (passwordIsValid)
            {
                IPairValidationRule passwordConfirmationRule = new PasswordsPairValidationRule();
                ValidatePairOfFields(result, passwordConfirmationRule, accountModel.Password, accountModel.PasswordConfirmation);
            }

            return result;
        }
    }
}
