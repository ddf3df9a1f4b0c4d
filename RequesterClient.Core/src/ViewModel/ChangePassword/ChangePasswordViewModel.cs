/*
 * Handles the change-password form: it validates the three password fields, sends the change to
 * the identity service, then gets a new token with the new password and stores the updated
 * credentials. Validation errors are shown through ValidationErrors and stop the request before
 * any loading state is set. On success it shows a confirmation, goes back and clears the form
 * through Reset. Failures go to HandleApiException, except that an AppUpdateRequiredException is
 * swallowed.
 */
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Common.Exception;
using SelmeVex.TeleService.RequesterClient.Core.Extensions;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.Validation.Pages.ChangePassword;
using Remote.Sdk.Models;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.ChangePassword
{
    public class ChangePasswordViewModel : BaseNotificationViewModel
    {
        private readonly IAccountManager accountManager;
        private readonly IIdentityService identityService;
        private readonly IHttpManager httpManager;
        private readonly Security.ICredentialsManager credentialsManager;

        private string validationErrors;
        public string ValidationErrors
        {
            get => validationErrors;
            set => Set(ref validationErrors, value);
        }

        private string currentPassword;
        public string CurrentPassword
        {
            get => currentPassword;
            set => Set(ref currentPassword, value);
        }

        private string newPassword;
        public string NewPassword
        {
            get => newPassword;
            set => Set(ref newPassword, value);
        }

        private string newPasswordConfirmation;
        public string NewPasswordConfirmation
        {
            get => newPasswordConfirmation;
            set => Set(ref newPasswordConfirmation, value);
        }

        public SafeCommandAsync UpdateButtonCommand { get; }

        protected override NavigationTarget NavigationTarget => NavigationTarget.ChangePasswordPage;

        public ChangePasswordViewModel(IDataManager manager, INavigationServiceAsync navigationService, ILogger logger,
            IDialogService dialogService, IAccountManager accountManager, IIdentityService identityService,
            IHttpManager httpManager, INotificationManager notificationManager, IConnectivity connectivity,
            IDeviceManager deviceManager, Security.ICredentialsManager credentialsManager, IMessenger messenger)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            this.credentialsManager = credentialsManager;
            this.accountManager = accountManager;
            this.identityService = identityService;
            this.httpManager = httpManager;
            UpdateButtonCommand = new SafeCommandAsync(async () => await ChangePasswordAsync());
        }

        public async Task ChangePasswordAsync()
        {
            // Validation runs before the try block, so invalid input never sets IsLoading or
            // reaches the server.
            if (!Validate())
            {
                return;
            }

            try
            {
                IsLoading = true;

                // The type is fully qualified because this class has the same name as the SDK
                // request model.
                var changePasswordViewModel = new Remote.Sdk.Models.ChangePasswordViewModel
                {
                    OldPassword = currentPassword,
                    NewPassword = newPassword
                };

                // The token refresh and credential save below run only if this call completes
                // without throwing.
                await RegisterTask(identityService.ChangePassword(changePasswordViewModel,
                    BackNavigationCancellationToken));

                var credentials = credentialsManager.GetCredentials();
                // The new token is requested with the stored account name and tenant but the new
                // password, so later requests use a token obtained with it.
                await httpManager.RequestAndSetToken(credentials.AccountName, newPassword, credentials.TenantId);

                // Update previously saved credentials with new password
                credentials = new Security.UserCredentials(credentials.AccountName, newPassword, credentials.TenantId);
                // Credentials are saved after the token request, so if that request throws, the
                // stored credentials still hold the old password.
                credentialsManager.SaveCredentials(credentials);

                // Loading is cleared before the dialog so the busy state is gone while the user
                // reads it; finally clears it again on every path.
                IsLoading = false;

                await DialogService.ShowSingleButtonDialog(AppResources.PasswordUpdatedSuccessfully,
                    AppResources.ChangePasswordPageTitle);
                await NavigationService.GoBack();

                // Reset runs after navigating back and empties the password fields and error text
                // held in this instance.
                Reset();
            }
            catch (AppUpdateRequiredException)
            {
                // No further action required
            }
            catch (System.Exception exception)
            {
                // Any other failure, whether from the password change, the token request or the
                // dialog, ends here without touching the form fields.
                HandleApiException(exception, nameof(ChangePasswordAsync));
            }
            finally
            {
                IsLoading = false;
            }
        }

        internal override void Reset()
        {
            base.Reset();

            CurrentPassword = string.Empty;
            NewPassword = string.Empty;
            NewPasswordConfirmation = string.Empty;
            ValidationErrors = string.Empty;
        }

        private bool Validate()
        {
            // The validator is given this view model and works from its current field values.
            var changePasswordValidator = new ChangePasswordValidator(this);
            var failedValidationResults = changePasswordValidator.Validate();
            // The error text is rewritten on every attempt from the latest failed results.
            ValidationErrors = changePasswordValidator.GetValidationErrorMessage(failedValidationResults);
            // Returns true only when the validator reported no failed results.
            return !failedValidationResults.Any();
        }
    }
}
