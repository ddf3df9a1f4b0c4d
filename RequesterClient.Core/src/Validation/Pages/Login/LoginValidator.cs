/*
 * Checks the login form's email and password strings, which are fixed at construction, and returns
 * one entry per failed rule.
 */
using System.Collections.Generic;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Validation.Rule;

namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Pages.Login
{
    public class LoginValidator : AbstractFormPageValidator
    {
        private readonly string email;

        private readonly string password;

        public LoginValidator(string email, string password)
        {
            this.email = email;
            this.password = password;
        }


        public override List<FailedFieldValidationResult> Validate()
        {
            var result = new List<FailedFieldValidationResult>();

            ISingleValidationRule notEmpty = new NotEmptyValidationRule();
            ISingleValidationRule tooLong = new TooLongValidationRule(100);
            ISingleValidationRule validEMail = new EmailValidationRule();

            // All three rules run on the email, so one bad address can add more than one entry.
            // The same notEmpty and tooLong instances are reused for the password, which gets no
            // format rule.
            ValidateSingleField(result, new[] { notEmpty, tooLong, validEMail }, email, AppResources.EmailAddress);
            ValidateSingleField(result, new[] { notEmpty, tooLong }, password, AppResources.Password);

            return result;
        }
    }
}
