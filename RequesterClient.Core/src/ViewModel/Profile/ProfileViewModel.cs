/*
 * Backs the profile screen. It builds a fixed list of menu entries, most of which only navigate,
 * plus commands that change the online status, status message and profile picture. The constructor
 * ties each command's can-execute rule to connectivity, the account model or the call manager. It
 * also subscribes to call, pairing, account and connectivity events, whose handlers re-raise those
 * rules and the dependent properties. Initialize first applies the cached account model and syncs
 * the dependent state, then requests fresh account data when online. Picking a profile picture
 * hands the chosen image to a preview page or opens the file viewer.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using Plugin.Media.Abstractions;
using Plugin.Permissions.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.DevicePairing;
using SelmeVex.TeleService.RequesterClient.Core.Enums;
using SelmeVex.TeleService.RequesterClient.Core.Extensions;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.FileViewer;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Media;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.WebViewer;
using TeleService.Shared.Types;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Profile
{
    public class ProfileViewModel : BaseNotificationViewModel
    {
        private readonly IAccountManager accountManager;
        private readonly ILogoutService logoutService;
        private readonly IGroupCallManager callManager;
        private readonly IPairingManager pairingManager;
        private readonly IPermissions permissionsManager;
        private readonly IMedia mediaManager;
        private readonly IStatusManager statusManager;
        private readonly IAssetLoader assetLoader;

        public SafeCommandAsync OpenOnlineStatusSelectionMenu { get; }
        public SafeCommandAsync UpdateStatusMessageCommand { get; }
        /// <summary>
        /// The list order is the order used in the constructor's AddRange. The PairWithGlasses
        /// entry may be removed from the list afterwards, but its named property still refers to
        /// the item.
        /// </summary>
        public List<ProfileMenuItem> MenuItems { get; } = new List<ProfileMenuItem>();
        public ProfileMenuItem LogoutMenuItem { get; }
        public ProfileMenuItem AccountDataMenuItem { get; }
        public ProfileMenuItem LicensesMenuItem { get; }
        public ProfileMenuItem ImprintMenuItem { get; }
        public ProfileMenuItem ChangePasswordMenuItem { get; }
        public ProfileMenuItem PairWithGlassesMenuItem { get; }
        public ProfileMenuItem EulaMenuItem { get; }
        public ProfileMenuItem SettingsMenuItem { get; }
        public ProfileMenuItem NetworkStatusMenuItem { get; }
        public SafeCommandAsync UpdateProfilePictureCommand { get; }

        /// <summary>
        /// Exposes the status command's can-execute result as a bindable bool. It has to be
        /// re-raised whenever an input of that predicate changes, which UpdateAccountModel and
        /// RaiseCallStatePropertyChanged do.
        /// </summary>
        public bool IsChangeStatusEnabled => OpenOnlineStatusSelectionMenu.CanExecute(null);

        /// <summary>
        /// Unlike PairWithGlassesViewModel, ConnectionLost does not count as paired here.
        /// </summary>
        public bool IsPaired => pairingManager.State == DevicePairingState.Paired;

        public bool IsConnected => Connectivity.IsConnected;

        protected override NavigationTarget NavigationTarget => NavigationTarget.ProfilePage;


        public ProfileViewModel(IDataManager manager, INavigationServiceAsync navigationService, ILogger logger,
            IAccountManager accountManager, IDialogService dialogService, INotificationManager notificationManager,
            IConnectivity connectivity, ILogoutService logoutService, IDeviceManager deviceManager, IGroupCallManager callManager,
            IPairingManager pairingManager, IPermissions permissionsManager, IMedia mediaManager, IMessenger messenger, IStatusManager statusManager,
            IFeatureConfigService featureConfigService, IAssetLoader assetLoader)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            this.accountManager = accountManager;
            this.logoutService = logoutService;
            this.callManager = callManager;
            this.pairingManager = pairingManager;
            this.permissionsManager = permissionsManager;
            this.mediaManager = mediaManager;
            this.statusManager = statusManager;
            this.assetLoader = assetLoader;
            // Each item is assigned to its property inside the array initializer, so the named
            // property and the list entry are the same instance. Logout is the only item given its
            // own Command, which is disabled while the call manager reports a pending or active
            // call. LoadEula is called here, once, during construction, and not when the EULA item
            // is opened.
            MenuItems.AddRange(new[]
            {
                AccountDataMenuItem = new ProfileMenuItem(NavigationService)
                {
                    Text = AppResources.ProfilePageMenuTitleAccountData,
                    NavigationTarget = NavigationTarget.AccountDataPage,
                    AutomationId = "profileScreen_accountData_button"
                },
                ChangePasswordMenuItem = new ProfileMenuItem(NavigationService)
                {
                    Text = AppResources.ProfilePageMenuTitleChangePassword,
                    NavigationTarget = NavigationTarget.ChangePasswordPage,
                    AutomationId = "profileScreen_changePassword_button"
                },
                PairWithGlassesMenuItem  = new ProfileMenuItem(NavigationService)
                {
                    Text = AppResources.ProfilePageMenuTitlePairWithGlasses,
                    NavigationTarget = NavigationTarget.PairWithGlassesPage,
                    AutomationId = "profileScreen_pairWithGlasses_button"
                },
                SettingsMenuItem = new ProfileMenuItem(NavigationService)
                {
                    Text = AppResources.ProfilePageMenuTitleSettings,
                    NavigationTarget = NavigationTarget.SettingsPage,
                    AutomationId = "profileScreen_settings_button"
                },
                ImprintMenuItem = new ProfileMenuItem(NavigationService)
                {
                    Text = AppResources.ProfilePageMenuTitleImprint,
                    NavigationTarget = NavigationTarget.ImprintPage,
                    AutomationId = "profileScreen_imprint_button"
                },
                LogoutMenuItem = new ProfileMenuItem(NavigationService)
                {
                    Text = AppResources.ProfilePageMenuTitleLogOut,
                    NavigationTarget = NavigationTarget.LoginPage,
                    Command = new SafeCommandAsync(() => this.logoutService.LogoutAsync(), () => !this.callManager.IsCallPendingOrActive),
                    Icon = ImageResources.ProfilePageLogoutIcon,
                    AutomationId = "profileScreen_logOut_button"
                },
                LicensesMenuItem = new ProfileMenuItem(NavigationService)
                {
                    Text = AppResources.ProfilePageMenuTitleLicenses,
                    NavigationTarget = NavigationTarget.LicenseListPage,
                    AutomationId = "profileScreen_licenses_button"
                },
                EulaMenuItem = new ProfileMenuItem(NavigationService)
                {
                    Text = AppResources.ProfilePageMenuTitleEULA,
                    NavigationTarget = NavigationTarget.WebViewerPage,
                    NavigationParameter = new WebViewerParameter
                    {
                        Title = AppResources.EULAPageTitle,
                        ContentLoader = this.assetLoader.LoadEula(true)
                    },
                    AutomationId = "profileScreen_eula_button"
                },
                NetworkStatusMenuItem = new ProfileMenuItem(NavigationService)
                {
                    Text = AppResources.ProfilePageNetworkStatus,
                    NavigationTarget = NavigationTarget.NetworkStatusPage,
                    AutomationId = "profileScreen_networkstatus_button"
                }
            });

            // The feature flag is read once, after all items are built, so a later change to the
            // flag does not alter this list.
            if (!featureConfigService.FeatureConfig.IsFeatureEnabled(ToggleableFeature.PairWithGlasses))
            {
                MenuItems.Remove(PairWithGlassesMenuItem);
            }

            // The command needs connectivity, a non-null account model not marked as in call, and
            // no pending or active call. AccountModel stays null until Initialize or the update
            // event sets it, so the command starts disabled.
            OpenOnlineStatusSelectionMenu = new SafeCommandAsync(HandleOpenOnlineStatusSelectionMenu,
                () => Connectivity.IsConnected && AccountModel != null && !AccountModel.IsInCall && !this.callManager.IsCallPendingOrActive);
            UpdateStatusMessageCommand = new SafeCommandAsync(async () =>
            {
                try
                {
                    // Any failure of the status-message update is passed to HandleApiException
                    // instead of leaving the command.
                    await RegisterTask(this.accountManager.UpdateStatusMessage(BackNavigationCancellationToken));
                }
                catch (Exception e)
                {
                    HandleApiException(e);
                }
            }, () => Connectivity.IsConnected);
            UpdateProfilePictureCommand = new SafeCommandAsync(UpdateProfilePictureAsync, () => Connectivity.IsConnected);

            // The events are subscribed by name through the base class, and nameof keeps these
            // strings tied to the interface members.
            RegisterEvent<CallState>(nameof(IGroupCallManager.CallStateChanged), this.callManager, OnCallStateChanged);
            RegisterEvent<DevicePairingState>(nameof(IPairingManager.PairStatusChanged), this.pairingManager, PairStatusChangedEventHandler);
            RegisterEvent<AccountModel>(nameof(IAccountManager.AccountModelUpdated), this.accountManager, OnUpdateAccountModel);
            RegisterConnectivityEvent(OnConnectivityChanged);
        }

        /// <summary>
        /// The setter is public. Assigning it directly skips the notifications and can-execute
        /// refresh that UpdateAccountModel performs.
        /// </summary>
        public AccountModel AccountModel { get; set; }

        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);

            // Cached data is applied before any network request, so the screen gets account data
            // even when offline.
            AccountModel accountModel = await accountManager.GetCachedAccountModel();
            UpdateAccountModel(accountModel);

            // The connectivity handler ignores its arguments, so calling it with null syncs the
            // three commands and IsConnected with the current state.
            OnConnectivityChanged(this, null);

            // Call and pairing state may have changed before the event handlers were attached, so
            // both are refreshed once here.
            RaiseCallStatePropertyChanged();
            RaisePairStatePropertyChanged();

            // Fresh account data is requested only while connected, and the awaited result is not
            // used here.
            if (Connectivity.IsConnected)
            {
                try
                {
                    await this.RegisterTask(accountManager.RequestAccountData(BackNavigationCancellationToken));
                }
                catch (Exception e)
                {
                    HandleApiException(e);
                }
            }
        }

        public override void Cleanup()
        {
            MessengerInstance.Unregister<AccountModel>(this);
            base.Cleanup();
        }

        private void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            // All three commands include Connectivity.IsConnected in their can-execute rule, so
            // every one of them must be re-evaluated.
            OpenOnlineStatusSelectionMenu.RaiseCanExecuteChanged();
            UpdateProfilePictureCommand.RaiseCanExecuteChanged();
            UpdateStatusMessageCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(IsConnected));
        }

        private async Task HandleOpenOnlineStatusSelectionMenu()
        {
            // Each key is the localized label shown in the sheet, and each value wraps a status
            // together with its automation id.
            Dictionary<string, AutomationIdContainer<UserStatus>> options = new Dictionary<string, AutomationIdContainer<UserStatus>>
            {
                {AppResources.OnlineStatusAvailable, AutomationIdContainer<UserStatus>.Create(UserStatus.Available, "profileScreen_optionsAvailable_button")},
                {AppResources.OnlineStatusAway, AutomationIdContainer<UserStatus>.Create(UserStatus.Away, "profileScreen_optionsAway_button")},
            };

            AutomationIdContainer<UserStatus> chosenOnlineStatus = await DialogService.ShowActionSheet(options);
            // Null means the sheet was dismissed without a choice, so the status is left
            // unchanged.
            if (chosenOnlineStatus == null)
            {
                return;
            }

            try
            {
                await RegisterTask(statusManager.SetManualUserStatus(chosenOnlineStatus.Element));
            }
            catch (Exception e)
            {
                HandleApiException(e);
            }
        }

        private void OnUpdateAccountModel(object sender, AccountModel newData)
        {
            UpdateAccountModel(newData);
        }

        private void UpdateAccountModel(AccountModel newData)
        {
            // The property is assigned before the can-execute refresh because the command's
            // predicate reads AccountModel.
            AccountModel = newData;
            RaisePropertyChanged(nameof(AccountModel));
            OpenOnlineStatusSelectionMenu.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(IsChangeStatusEnabled));
        }

        private async Task UpdateProfilePictureAsync()
        {
            // A nullable value type lets the action sheet return null when nothing is chosen.
            Dictionary<string, MediaOptions?> options = new Dictionary<string, MediaOptions?>
            {
                {AppResources.MediaTypePhoto, MediaOptions.Photo},
                {AppResources.MediaTypePhotoCamera, MediaOptions.PhotoCamera},
                {AppResources.MediaTypeLocalStorage, MediaOptions.Local},
            };

            MediaOptions? mediaType = await DialogService.ShowActionSheet(options, title: AppResources.PickNewProfilePicture);
            if (mediaType == null)
            {
                return;
            }

            try
            {
                MediaFile mediaFile = null;
                switch (mediaType.Value)
                {
                    // Local storage skips the permission check and the preview navigation below,
                    // and opens the file viewer directly in profile-picture mode.
                    case MediaOptions.Local:
                        await NavigationService.NavigateTo(NavigationTarget.FileViewerPage, new FileListParameter(-1, FileViewerMode.ProfilePicturePreview));
                        return;
                    case MediaOptions.Photo:
                        // If the photo permission is not granted, the flow ends without any
                        // further message from this method.
                        if (!await permissionsManager.TryAuthorizeMediaUse(Permission.Photos, DialogService))
                        {
                            return;
                        }

                        // ConfigureAwait(true) resumes on the captured context before the
                        // navigation below.
                        mediaFile = await mediaManager.PickPhotoAsync().ConfigureAwait(true);
                        break;
                    case MediaOptions.PhotoCamera:
                        if (!await permissionsManager.TryAuthorizeMediaUse(Permission.Camera, DialogService))
                        {
                            return;
                        }

                        // The camera capture is stored under a fixed file name, so each capture
                        // uses the same name.
                        mediaFile = await mediaManager.TakePhotoAsync(new StoreCameraMediaOptions
                        {
                            Name = "profilepicture_temp.png"
                        }).ConfigureAwait(true);
                        break;
                }

                // A null file, meaning nothing was picked or taken, ends the flow without
                // navigating.
                if (mediaFile == null)
                {
                    return;
                }

                // Only the file name is passed as the file's name, together with -1 and the
                // current UTC time, while the full path goes as a separate argument. For example,
                // a path ending in "/profilepicture_temp.png" gives the name
                // "profilepicture_temp.png".
                await NavigationService.NavigateTo(NavigationTarget.ImagePreviewPage,
                    new MediaPageParameter(new FileAccess.File(System.IO.Path.GetFileName(mediaFile.Path), -1, DateTime.UtcNow),
                        0, FileViewerMode.ProfilePicturePreview, mediaFile.Path));
            }
            catch (Exception ex)
            {
                // Errors here are only logged; HandleApiException is not called, unlike the other
                // commands.
                Logger.Error("Failed to pick profile image", ex);
            }
        }

        private void PairStatusChangedEventHandler(object sender, DevicePairingState e)
        {
            RaisePairStatePropertyChanged();
        }

        private void OnCallStateChanged(object sender, CallState e)
        {
            RaiseCallStatePropertyChanged();
        }

        private void RaiseCallStatePropertyChanged()
        {
            // Both the logout command and the status command check the call manager, so a call
            // change re-evaluates both, and IsChangeStatusEnabled follows the status command.
            LogoutMenuItem.Command.RaiseCanExecuteChanged();
            OpenOnlineStatusSelectionMenu.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(IsChangeStatusEnabled));
        }

        private void RaisePairStatePropertyChanged()
        {
            RaisePropertyChanged(nameof(IsPaired));
        }
    }
}
