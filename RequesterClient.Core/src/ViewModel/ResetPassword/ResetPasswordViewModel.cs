/*
 * Drives the reset-password page. The user enters an email, and the command validates it, asks the
 * identity service to start a reset, confirms with a dialog and navigates back. Validation
 * messages are kept in ValidationResult for the page, and failures go to HandleApiException.
 * IsDarkThemed is the inverse of the light pre-login pages feature toggle.
 */
using System;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Model;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.Validation.Pages.ResetPassword;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.ResetPassword
{
    public class ResetPasswordViewModel : BaseViewModel
    {
        private readonly IIdentityService identityService;
        private readonly IFeatureConfigService featureConfigService;

        private string email;
        private string validationResult;

        public string Email
        {
            get => email;
            set => Set(ref email, value);
        }
        public string ValidationResult
        {
            get => validationResult;
            private set => Set(ref validationResult, value);
        }

        public SafeCommandAsync ResetPasswordCommand { get; }
        
        /// <summary>
        /// Dark unless the light pre-login pages feature is enabled; the toggle is read from
        /// feature config each time the property is read.
        /// </summary>
        public bool IsDarkThemed => !featureConfigService.FeatureConfig.IsFeatureEnabled(ToggleableFeature.LightPreLoginPages);
        
        public override bool IsBackButtonVisible => true;

        protected override NavigationTarget NavigationTarget => NavigationTarget.ResetPasswordPage;

        public ResetPasswordViewModel(IDataManager manager, INavigationServiceAsync navigationService, ILogger logger,
            IDialogService dialogService, IConnectivity connectivity,
            IDeviceManager deviceManager, IIdentityService identityService, IMessenger messenger, IFeatureConfigService featureConfigService)
            : base(manager, navigationService, logger, dialogService, null, connectivity, deviceManager, messenger)
        {
            this.identityService = identityService;
            this.featureConfigService = featureConfigService;
            ResetPasswordCommand = new SafeCommandAsync(DoResetPassword);
        }
        /// <summary>
        /// Clears the email and message so a reused instance starts empty.
        /// </summary>
        internal override void Reset()
        {
            base.Reset();

            Email = string.Empty;
            ValidationResult = string.Empty;
        }

        private async Task DoResetPassword()
        {
            try
            {
                // The finally block clears IsLoading on every path, including the early return on
                // validation errors.
                IsLoading = true;

                ValidationResult = new ResetPasswordValidator(Email).ValidateToString();
                // A non-empty validator message stays in ValidationResult for the page, and no
                // reset request is sent.
                if (!string.IsNullOrEmpty(ValidationResult))
                {
                    return;
                }

                // Passes the backing field, which holds the same value as Email; the dialog and
                // back navigation run only if this call completes without throwing.
                await RegisterTask(this.identityService.ResetPassword(email, BackNavigationCts.Token));
                await DialogService.ShowSingleButtonDialog(AppResources.ResetPasswordSuccess, AppResources.ResetPasswordPageTitle);
                await NavigationService.GoBack();
            }
            catch (Exception ex)
            {
                HandleApiException(ex);
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
