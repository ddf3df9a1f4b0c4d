/*
 * Drives the account-data step of registration. Initialize receives an AccountModel and realm ids
 * from the previous page through a RegistrationPageParameter. The submit command validates the
 * model, then builds two requests: an identity request with email and password, and a
 * user-creation request with contact details, an app id from feature config and the realm ids. It
 * passes both to the virtual Submit, which creates the identity account, registers the user with
 * the API service, returns to the login page and shows a notice. Failures go to
 * HandleApiException, which tries to show the server's error list before falling back to the base
 * handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using Plugin.Connectivity.Abstractions;
using Refit;
using Remote.Sdk.Models;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.Validation.Pages.Registration;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Registration
{
    public class RegistrationAccountDataViewModel : BaseViewModel
    {
        private readonly IFeatureConfigService featureConfigService;
        private readonly IIdentityService identityService;
        private readonly IApiService apiService;
        private readonly IHttpManager httpManager;

        private string validationResult;
        private AccountModel accountModel;
        /// <summary>
        /// Realm ids received with the page parameter and copied into the user-creation request on
        /// submit; stays null if Initialize never got a RegistrationPageParameter.
        /// </summary>
        private List<Guid> realmIds;

        public AccountModel AccountModel
        {
            get => accountModel;
            private set => Set(ref accountModel, value);
        }
        public string ValidationResult
        {
            get => validationResult;
            private set => Set(ref validationResult, value);
        }
        public override bool IsBackButtonVisible => true;

        public SafeCommandAsync SubmitCommand { get; }
        public SafeCommandAsync ShowPasswordGuidelinesCommand { get; }
        public SafeCommand ShowPrivacyPolicyCommand { get; }

        public string PrivacyPolicyNote1 { get; private set; }
        public string PrivacyPolicyLink { get; private set; }
        public string PrivacyPolicyNote2 { get; private set; }

        protected override NavigationTarget NavigationTarget => NavigationTarget.RegistrationAccountDataPage;

        public RegistrationAccountDataViewModel(IDataManager manager, INavigationServiceAsync navigationService, ILogger logger,
            IDialogService dialogService, IConnectivity connectivity,
            IDeviceManager deviceManager, IFeatureConfigService featureConfigService, IIdentityService identityService,
            IMessenger messenger, IApiService apiService, IHttpManager httpManager)
            : base(manager, navigationService, logger, dialogService, null,
                connectivity, deviceManager, messenger)
        {
            this.featureConfigService = featureConfigService;
            this.identityService = identityService;
            this.apiService = apiService;
            this.httpManager = httpManager;
            SubmitCommand = new SafeCommandAsync(DoSubmitCommand);

            ShowPasswordGuidelinesCommand = new SafeCommandAsync(ShowPasswordGuidelines);

            // The privacy policy URL is read from feature config each time the command runs, not
            // once at construction.
            ShowPrivacyPolicyCommand = new SafeCommand(() =>
            {
                DeviceManager.OpenUrl(this.featureConfigService.FeatureConfig.PrivacyPolicyUrl);
            });

            // Runs once per instance; the three note properties are plain auto-properties with
            // private setters, so they are filled here before any binding reads them.
            PreparePrivacyPolicyNote();
        }

        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);

            // Any other parameter, or null, leaves AccountModel and realmIds as they were before
            // this call.
            if (parameter is RegistrationPageParameter registrationPageParam)
            {
                AccountModel = registrationPageParam.AccountModel;
                realmIds = registrationPageParam.RealmIds;
            }
        }

        /// <summary>
        /// Clears the form for reuse; realmIds keeps its value until the next Initialize supplies a
        /// parameter.
        /// </summary>
        internal override void Reset()
        {
            base.Reset();

            AccountModel = null;
            ValidationResult = string.Empty;
        }

        protected override void HandleApiException(Exception ex, [CallerMemberName] string callerName = null)
        {
            // Only Refit API exceptions get the error-list treatment; every other exception goes
            // straight to the base handler.
            if (ex is ApiException apiException)
            {
                Logger.Error(callerName, apiException);

                try
                {
                    // Expects the response body to be a JSON array of error descriptions; two
                    // entries with descriptions A and B become the dialog text "• A", a newline,
                    // then "• B". Content that is missing, not an array, or the JSON literal null
                    // makes deserialising or Select throw, which the catch below handles.
                    var errors = JsonConvert.DeserializeObject<IEnumerable<Service.Entities.Identity.ErrorDescription>>(apiException.Content);
                    var errorMessage = string.Join("\n", errors.Select(message => "• " + message.Description));
                    DialogService.ShowError(errorMessage);
                    // Returning here skips the base handler, so the user sees only this one
                    // dialog.
                    return;
                }
                catch(Exception exc)
                {
                    // A parse or display failure is logged, and the original exception then falls
                    // through to the base handler.
                    Logger.Error("Failed to parse IdentityApiException on user registration, passing to base class", exc);
                }
            }

            base.HandleApiException(ex, callerName);
        }

        protected virtual async Task Submit(RegisterViewModel createAccountModel, CreateUserParameters registerUserParams)
        {
            // The identity account is created first; if that call throws, the API registration
            // below is not attempted.
            await RegisterTask(identityService.CreateAccount(createAccountModel, BackNavigationCts.Token));
            await RegisterTask(this.apiService.RegisterUser(createAccountModel.Email, createAccountModel.Password, registerUserParams, BackNavigationCts.Token));

            // Navigation back to the login page is awaited before the confirmation dialog is
            // shown.
            await NavigationService.GoBackUntil(NavigationTarget.LoginPage);
            await DialogService.ShowSingleButtonDialog(AppResources.RegistrationNotificationMessage,
                AppResources.RegistrationNotificationMessageTitle);
        }

        protected virtual async Task ShowPasswordGuidelines()
        {
            // Phones get a dialog; other devices navigate to a separate guidelines page.
            if (DeviceManager.IsPhone)
            {
                DialogService.ShowPasswordGuidelinesDialog();
                return;
            }

            await NavigationService.NavigateTo(NavigationTarget.PasswordGuidelinesPage);
        }

        private void PreparePrivacyPolicyNote()
        {
            // The greedy groups split the text around a braced part: "Read our {privacy policy}
            // now" gives "Read our ", "privacy policy" and " now". With more than one brace pair,
            // the first group runs up to the last opening brace. Singleline lets the dot match
            // newlines, so multi-line resource text still matches.
            var privacyPolicyRegex = new Regex(@"(.*)\{(.*)\}(.*)", RegexOptions.Singleline);

            var match = privacyPolicyRegex.Match(AppResources.RegistrationAccountDataPrivacyPolicyNote);

            if (match.Success)
            {
                PrivacyPolicyNote1 = match.Groups[1].Value;
                PrivacyPolicyLink = match.Groups[2].Value;
                PrivacyPolicyNote2 = match.Groups[3].Value;
            }
            else
            {
                // Without braces the whole text becomes the first note, and the link and second
                // note stay null.
                PrivacyPolicyNote1 = AppResources.RegistrationAccountDataPrivacyPolicyNote;
            }
        }

        private async Task DoSubmitCommand()
        {
            try
            {
                // IsLoading is set before validation, and the finally block clears it on every
                // path, including the early return on validation errors.
                IsLoading = true;
                ValidationResult = new RegistrationAccountDataValidator(AccountModel).ValidateToString();
                // A non-empty message from the validator stays in ValidationResult for the page
                // and stops the submit before any request is sent.
                if (!string.IsNullOrEmpty(ValidationResult))
                {
                    return;
                }

                var createAccountModel = new RegisterViewModel
                {
                    Email = AccountModel.Email,
                    Password = AccountModel.Password
                };

                // User details come from the same AccountModel; the app id comes from feature
                // config, and RealmIds is the list received in Initialize, which may be null.
                var registerUserParams = new CreateUserParameters
                {
                    Company = AccountModel.Company,
                    LastName = AccountModel.LastName,
                    FirstName = AccountModel.FirstName,
                    PhoneNumber = AccountModel.Phone,
                    Email = AccountModel.Email,
                    AppId = featureConfigService.FeatureConfig.ComServerRegistrationAppId,
                    RealmIds = realmIds
                };
                
                // Virtual call: the invite subclass replaces the backend calls and the page it
                // returns to.
                await Submit(createAccountModel, registerUserParams);
            }
            catch (Exception ex)
            {
                // Every exception from validation, Submit's service calls, navigation or dialogs
                // goes through the overridden HandleApiException.
                HandleApiException(ex);
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
