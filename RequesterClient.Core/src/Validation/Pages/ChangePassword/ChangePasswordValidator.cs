/*
 * Checks the change password form by reading the view model's current password, new password and
 * confirmation and collecting every failure into one list through the base class helpers. Each
 * single-field check runs before any pair check, and the pair checks depend on the result of the
 * new password's check.
 */
using System.Collections.Generic;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Validation.Rule;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.ChangePassword;

namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Pages.ChangePassword
{
    public class ChangePasswordValidator : AbstractFormPageValidator
    {
        private readonly ChangePasswordViewModel viewModel;

        public ChangePasswordValidator(ChangePasswordViewModel viewModel)
        {
            this.viewModel = viewModel;
        }

        /// <summary>
        /// The new password must follow the password rule; only then is it compared with the
        /// current password, which it must differ from, and with its confirmation, which it must
        /// equal.
        /// </summary>
        public override List<FailedFieldValidationResult> Validate()
        {
            var result = new List<FailedFieldValidationResult>();

            // The current password only has to be non-empty; unlike the new password, its format
            // is not checked.
            ISingleValidationRule notEmpty = new NotEmptyValidationRule();
            ISingleValidationRule passwordRule = new PasswordValidationRule();

            // A failure here does not stop the pair checks, so the not-same comparison still runs
            // when this check fails.
            ValidateSingleField(result, new[] { notEmpty }, viewModel.CurrentPassword, AppResources.CurrentPassword);
            // The pair checks run only when this call returns true, so a new password that fails
            // its rule adds no comparison entries of its own.
            var newPasswordIsValid = ValidateSingleField(result, new[] { passwordRule }, viewModel.NewPassword, AppResources.NewPassword);

            if (newPasswordIsValid)
            {
                IPairValidationRule notSameRule = new NewPasswordNotSameRule();
                ValidatePairOfFields(result, notSameRule, viewModel.CurrentPassword, viewModel.NewPassword);

                IPairValidationRule confirmationRule = new PasswordConfirmationSameRule();
                ValidatePairOfFields(result, confirmationRule, viewModel.NewPassword, viewModel.NewPasswordConfirmation);
            }

            return result;
        }
    }
}
