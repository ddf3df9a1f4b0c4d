/*
 * Shows the user's account data and lets it be edited in an edit mode that keeps a snapshot for
 * cancelling. Entering edit mode copies the current model into a backup; cancel copies it back,
 * and saving validates, sends the model through the account manager and leaves edit mode. Incoming
 * account updates go through UpdateAccountModel, which writes into the backup while editing so the
 * user's input is not overwritten. Initialize first shows cached data, then requests fresh data
 * when online.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.Validation.Pages.AccountData;
using SelmeVex.TeleService.RequesterClient.Core.Validation.Rule;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.AccountData
{
    public class AccountDataViewModel : BaseNotificationViewModel
    {
        private readonly IAccountManager accountManager;

        /// <summary>
        /// Null until edit mode is first entered; UpdateAccountModel reads it only while EditMode
        /// is true.
        /// </summary>
        private AccountModel accountModelBackup;

        public AccountModel AccountModel { get; set; }

        private string validationResult;
        public string ValidationResult
        {
            get => validationResult;
            private set => Set(ref validationResult, value);
        }

        private bool editMode;
        public bool EditMode
        {
            get => editMode;
            set
            {
                // Assigning the same value returns early, so the backup is not retaken and the
                // validation text is not cleared.
                if (editMode == value)
                {
                    return;
                }

                editMode = value;
                // Every change of mode, in either direction, clears the previous validation
                // message.
                ValidationResult = string.Empty;

                if (editMode)
                {
                    // A fresh backup is filled from the current model each time editing starts.
                    accountModelBackup = new AccountModel();
                    accountModelBackup.UpdateData(AccountModel);
                }

                RaisePropertyChanged(nameof(EditMode));
            }
        }

        /// <summary>
        /// Set once to the edit label in the constructor; nothing in this class changes it with the
        /// mode.
        /// </summary>
        public string HeaderButtonText { get; set; }

        public AccountDataViewModel(IDataManager manager, INavigationServiceAsync navigationService, ILogger logger,
            IDialogService dialogService, IAccountManager accountManager, INotificationManager notificationManager, IConnectivity connectivity, IDeviceManager deviceManager, IMessenger messenger)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            this.accountManager = accountManager;

            HeaderButtonText = AppResources.AccountDataEditButton;
            // The header button only enters edit mode; leaving it happens through cancel or a
            // successful update.
            HeaderButtonCommand = new SafeCommand(() => { EditMode = true; });
            CancelButtonCommand = new SafeCommand(() =>
            {
                // The model is restored before edit mode is left, while incoming updates are still
                // being routed into the backup.
                AccountModel.UpdateData(accountModelBackup);
                EditMode = false;
            });
            UpdateButtonCommand = new SafeCommandAsync(UpdateAccountAsync);

            // Also register here so we are updated even outside of pages where we already update ourselves
            this.RegisterEvent<AccountModel>(nameof(IAccountManager.AccountModelUpdated),
                accountManager, UpdateAccountModel);
        }

        public ICommand HeaderButtonCommand { get; }
        public ICommand CancelButtonCommand { get; }
        public ICommand UpdateButtonCommand { get; }

        protected override NavigationTarget NavigationTarget => NavigationTarget.AccountDataPage;

        /// <summary>
        /// If you are navigating forward here, use this method to initialize yourself, don't do anything in constructor!
        /// </summary>
        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);

            var cachedData = await accountManager.GetCachedAccountModel();
            // Cached data is shown first so the page has content before the network request
            // finishes.
            UpdateAccountModel(this, cachedData);

            // When offline, only the cached data is shown.
            if (Connectivity.IsConnected)
            {
                try
                {
                    // The request's result is not read here; the task is awaited through
                    // RegisterTask with the back-navigation cancellation token.
                    await RegisterTask(accountManager.RequestAccountData(BackNavigationCancellationToken));
                }
                catch (System.Exception exception)
                {
                    // Failures are handed to HandleApiException with the method name instead of
                    // being rethrown.
                    HandleApiException(exception, nameof(Initialize));
                }
            }
        }

        internal override void Reset()
        {
            base.Reset();

            // Stops this instance from receiving AccountModel messages.
            MessengerInstance.Unregister<AccountModel>(this);

            // Edit mode is turned off before the model is replaced; if editing was active, this
            // also clears the validation text.
            EditMode = false;
            AccountModel = new AccountModel();
        }

        internal void UpdateAccountModel(object sender, AccountModel newData)
        {
            // While editing, new data goes into the backup, so a later cancel restores the newest
            // received data, not the values from before editing began.
            if (EditMode)
            {
                // Save new data in backup if in edit mode and do not update yet
                accountModelBackup.UpdateData(newData);
            }
            else
            {
                // Outside edit mode the existing instance is updated in place, and a change
                // notification is raised for bindings.
                AccountModel.UpdateData(newData);
                RaisePropertyChanged(nameof(AccountModel));
            }
        }

        private async Task UpdateAccountAsync()
        {
            IsLoading = true;

            try
            {
                // Null or empty text means validation passed; any other text is shown and stops
                // the update, and finally still clears IsLoading.
                ValidationResult = new AccountDataValidator(AccountModel).ValidateToString();
                if (!string.IsNullOrEmpty(ValidationResult))
                {
                    return;
                }

                // The update is sent only after validation has passed.
                await RegisterTask(accountManager.UpdateAccountData(AccountModel, BackNavigationCancellationToken));

                await DialogService.ShowSingleButtonDialog(AppResources.AccountDataUpdateSuccess,
                    AppResources.SuccessPopupTitle);

                // Edit mode ends only after the success dialog; on any exception the page stays in
                // edit mode with the user's input.
                EditMode = false;
            }
            catch (System.Exception exception)
            {
                HandleApiException(exception, nameof(UpdateAccountAsync));
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
