/*
 * Checks the reset password form, which holds only the email given to the constructor. Validate
 * returns an empty list when EmailValidationRule passes, or one entry named with the EmailAddress
 * resource when it fails.
 */
using System.Collections.Generic;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Validation.Rule;

namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Pages.ResetPassword
{
    public class ResetPasswordValidator : AbstractFormPageValidator
    {
        private readonly string email;

        public ResetPasswordValidator(string email)
        {
            this.email = email;
        }

        public override List<FailedFieldValidationResult> Validate()
        {
            var result = new List<FailedFieldValidationResult>();

            ISingleValidationRule emailRule = new EmailValidationRule();
            ValidateSingleField(result, new[] { emailRule }, email, AppResources.EmailAddress);

            return result;
        }
    }
}
