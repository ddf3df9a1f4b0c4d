/*
 * Settings page that lets the user pick a chat font size and manage pinned certificates.
 * Initialize reads the stored size for the current user from settings under a key made of
 * "ChatFontSizeSettings" and the user id, falls back to Small, and pushes the result to the UI
 * settings. The select command shows an action sheet, applies the choice and stores it under the
 * same key. Both certificate lists are recomputed from the pin manager on each read and split by
 * IsDefault. Removing a certificate needs confirmation and raises a change for the custom list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using Plugin.Settings.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Certificates;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Enums;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Model;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Settings;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Settings
{
    public class SettingsViewModel : BaseNotificationViewModel
    {
        private readonly ISettings settings;
        private readonly IUISettings uiSettings;
        private readonly ICertificatePinManager certificatePinManager;
        private readonly IAccountManager accountManager;
        private ChatFontSize chatFontSize;
        public SafeCommandAsync SelectChatFontSizeCommand { get; }

        public ChatFontSize ChatFontSize
        {
            get => chatFontSize;
            private set => Set(ref chatFontSize, value);
        }

        /// <summary>
        /// Each read queries the pin manager anew, so the page sees current pins whenever it
        /// re-reads the property.
        /// </summary>
        public IEnumerable<TrustedCertificate> DefaultCertificates =>
            certificatePinManager.GetCertificatePins().Where(p => p.IsDefault);

        public IEnumerable<TrustedCertificate> CustomCertificates =>
            certificatePinManager.GetCertificatePins().Where(p => !p.IsDefault);

        public ICommand RemoveTrustedCertificateCommand { get; }

        protected override NavigationTarget NavigationTarget => NavigationTarget.SettingsPage;

        public SettingsViewModel(IDataManager manager, INavigationServiceAsync navigationService, ILogger logger,
            IDialogService dialogService, INotificationManager notificationManager, IConnectivity connectivity,
            IDeviceManager deviceManager, ISettings settings, IAccountManager accountManager, IUISettings uiSettings,
            IMessenger messenger, ICertificatePinManager certificatePinManager)
            : base(manager, navigationService, logger, dialogService, notificationManager,
                connectivity, deviceManager, messenger)
        {
            this.accountManager = accountManager;
            this.settings = settings;
            this.uiSettings = uiSettings;
            this.certificatePinManager = certificatePinManager;
            this.SelectChatFontSizeCommand = new SafeCommandAsync(SelectChatFontSize);

            // Nothing is removed unless the user confirms; CustomCertificates is re-announced only
            // when RemovePin reports success.
            RemoveTrustedCertificateCommand = new SafeCommandAsync<TrustedCertificate>(async trustedCertificate =>
            {
                var confirmed = await DialogService.ShowTwoButtonDialog(
                    "Are you sure you want to remove the certificate?\nA certificate trust prompt will always appear once a new untrusted certificate is used.",
                    "Remove certificate");
                if (!confirmed)
                {
                    return;
                }

                if (await this.certificatePinManager.RemovePin(trustedCertificate.PublicKey))
                {
                    RaisePropertyChanged(nameof(CustomCertificates));
                }
            });
        }

        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);

            // The user id makes the setting per user: id 42 gives the key
            // "ChatFontSizeSettings.42".
            var userId = await accountManager.GetUserId();

            if (!Enum.TryParse(
                settings.GetValueOrDefault($"{"ChatFontSizeSettings"}.{userId}", string.Empty),
                out ChatFontSize fontSize))
            {
                // A missing value, or text that is not a ChatFontSize name or number, falls back
                // to Small.
                fontSize = ChatFontSize.Small;
            }

            ChatFontSize = fontSize;
            // Pushed to the UI settings on every Initialize, including when the fallback was used.
            uiSettings.SetChatFontSize(chatFontSize);
        }
        
        private async Task SelectChatFontSize()
        {
            // Each title maps to a size; the nullable value type lets a null result from the
            // action sheet be told apart from a size.
            var buttons = new Dictionary<string, ChatFontSize?>
            {
                {AppResources.ChatFontSizeSmallSettingsOptionTitle, ChatFontSize.Small},
                {AppResources.ChatFontSizeMediumSettingsOptionTitle, ChatFontSize.Medium},
                {AppResources.ChatFontSizeLargeSettingsOptionTitle, ChatFontSize.Large}
            };

            var selectedChatFontSize = await DialogService.ShowActionSheet(buttons);

            // A null result leaves both the current size and the stored setting unchanged.
            if (selectedChatFontSize == null)
            {
                return;
            }

            ChatFontSize = selectedChatFontSize.Value;
            uiSettings.SetChatFontSize(ChatFontSize);
            
            // The user id is fetched again here; the key must match the one Initialize reads, or
            // the choice would not be found on the next visit.
            var userId = await accountManager.GetUserId();
            settings.AddOrUpdateValue($"{"ChatFontSizeSettings"}.{userId}", ChatFontSize.ToString());
        }
    }
}
