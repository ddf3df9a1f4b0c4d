/*
 * Handles the account-data step for invited users, keeping the parent's validation, request
 * building, privacy note and error handling while replacing Submit and the guidelines navigation.
 * Submit first checks that a technician slot is free and stops with an error dialog if none is.
 * Otherwise it creates the identity account by invite and stores the returned account id in the
 * user parameters. It then registers the user by invite and goes back to the main page before
 * showing a notice.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using Remote.Sdk.Models;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Registration
{
    public class RegistrationByInviteAccountDataViewModel : RegistrationAccountDataViewModel
    {
        /// <summary>
        /// Own references to services the parent keeps in private fields, which are not reachable
        /// from here.
        /// </summary>
        private readonly IIdentityService identityService;
        private readonly IApiService apiService;
        
        protected override NavigationTarget NavigationTarget => NavigationTarget.RegistrationByInviteAccountDataPage;

        public RegistrationByInviteAccountDataViewModel(IDataManager manager, INavigationServiceAsync navigationService, ILogger logger,
            IDialogService dialogService, IConnectivity connectivity,
            IDeviceManager deviceManager, IFeatureConfigService featureConfigService, IIdentityService identityService,
            IMessenger messenger, IApiService apiService, IHttpManager httpManager)
            : base(manager, navigationService, logger, dialogService, connectivity,
                deviceManager, featureConfigService, identityService, messenger, apiService, httpManager)
        {
            this.identityService = identityService;
            this.apiService = apiService;
        }

        protected override async Task Submit(RegisterViewModel createAccountModel, CreateUserParameters registerUserParams)
        {
            // The slot is checked again at submit time, although the invite personal-data step
            // also checks it when that page initialises.
            var isSeatAvailable =
                await RegisterTask(
                    this.apiService.HasAvailableTechnicianSlot(BackNavigationCancellationToken));

            if (!isSeatAvailable)
            {
                // With no free slot, nothing is created or registered and the page stays where it
                // is.
                await DialogService.ShowError(AppResources.RegistrationByInviteLicenseLimitReachedErrorMessage);
                return;
            }

            var accountId =
                await RegisterTask(
                    identityService.CreateAccountByInvite(createAccountModel, BackNavigationCts.Token));

            // The account id returned by identity creation is written into the parameters the
            // parent built, linking the API user to that account.
            registerUserParams.AccountId = accountId;
            await RegisterTask(
                this.apiService.RegisterUserByInvite(registerUserParams, BackNavigationCts.Token));

            await NavigationService.GoBackUntil(NavigationTarget.MainPage);
            await DialogService.ShowSingleButtonDialog(AppResources.RegistrationByInviteNotificationMessage,
                AppResources.RegistrationNotificationMessageTitle);
        }

        protected override async Task ShowPasswordGuidelines()
        {
            // Phones reuse the parent's guidelines dialog; other devices go to the invite-specific
            // guidelines page.
            if (DeviceManager.IsPhone)
            {
                await base.ShowPasswordGuidelines();
                return;
            }

            await NavigationService.NavigateTo(NavigationTarget.PasswordGuidelinesByInvitePage);
        }
    }
}
