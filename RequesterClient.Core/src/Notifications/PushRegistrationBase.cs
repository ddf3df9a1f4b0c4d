/*
 * Registers the device for push notifications in two stages. First the subclass's
 * RegisterOnPlatformService returns a platform push token, plus a VoIP token on iOS, with a 30 s
 * timeout. Then those tokens and the feature-config app id are sent to the server, and the
 * returned registration id is kept in settings under "pushregistrationid". The tokens are cached
 * in properties, so a later Register skips the platform stage while they are present. When a stage
 * throws, the cached values are cleared and the user is asked whether to retry, which calls
 * Register again. Unregister removes the server registration and clears both the stored and the
 * cached values, even if the server call fails.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Connectivity.Abstractions;
using Plugin.Settings.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Logger.EventTracking;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Core.Notifications
{
    public abstract class PushRegistrationBase : IPushRegistration
    {
        /// <summary>
        /// The timeout for the registration requests from the platform push services.
        /// </summary>
        private const int RegistrationTimeoutInMilliseconds = 30 * 1000;

        private readonly IDeviceManager deviceManager;
        private readonly ISettings settings;

        private readonly IFeatureConfigService featureConfigService;
        private readonly IApiService apiService;
        private readonly IDialogService dialogService;

        protected IConnectivity Connectivity { get; }
        protected ILogger Logger { get; }

        /// <summary>
        /// Empty until UpdateRegistrationId reads settings. Unregister on an instance that has not
        /// finished a registration therefore finds it empty and skips the server call.
        /// </summary>
        public virtual string PushRegistrationId { get; protected set; } = string.Empty;

        public string PlatformPushToken { get; protected set; } = string.Empty;

        public string PlatformVoipToken { get; protected set; } = string.Empty;

        protected PushRegistrationBase(
            IConnectivity connectivity,
            IFeatureConfigService featureConfigService,
            IApiService apiService,
            IDialogService dialogService,
            ILogger logger,
            IDeviceManager deviceManager,
            ISettings settings)
        {
            Connectivity = connectivity;
            this.featureConfigService = featureConfigService;
            this.apiService = apiService;
            this.dialogService = dialogService;
            this.Logger = logger.Tag("PushRegistration");
            this.deviceManager = deviceManager;
            this.settings = settings;
        }

        /// <summary>
        /// Returns silently, without a dialog, when the device lacks push support or has no
        /// connection.
        /// </summary>
        public async Task Register()
        {
            if (!this.deviceManager.SupportsPushNotifications)
            {
                this.Logger.Verbose("Device does not support PushNotifications. Ignoring registration.");
                return;
            }

            if (!this.Connectivity.IsConnected)
            {
                this.Logger.Verbose("No internet connection available. Ignoring.");
                return;
            }

            // first, we need a PNS registration if we don't have one
            if (string.IsNullOrEmpty(this.PlatformPushToken) || (this.deviceManager.IsIOS && string.IsNullOrEmpty(this.PlatformVoipToken)))
            {
                this.Logger.Verbose("Starting new platform push registration");

                var registerCancellationTokenSource = new CancellationTokenSource();
                // The timeout only fires through the token. Anything the subclass throws,
                // including on cancellation, goes to HandleException with isPlatformRegistration
                // set to true.
                registerCancellationTokenSource.CancelAfter(RegistrationTimeoutInMilliseconds);

                try
                {
                    var (pushToken, voipToken) = await this.RegisterOnPlatformService(registerCancellationTokenSource.Token);

                    // Only the push token is checked. On iOS an empty VoIP token is accepted here,
                    // and the next Register call repeats the platform stage.
                    if (string.IsNullOrEmpty(pushToken))
                    {
                        throw new Exception("No platform push registration available.");
                    }

                    this.Logger.Verbose("Platform push registration successful");
                    this.PlatformPushToken = pushToken;
                    this.PlatformVoipToken = voipToken;
                }
                catch (Exception ex)
                {
                    await this.HandleException(ex, true);
                    return;
                }
            }

            DeviceRegistrationModel deviceRegistrationModel;
            try
            {
                // Failing to build the model is only logged. No dialog is shown and the cached
                // tokens are kept.
                deviceRegistrationModel = new DeviceRegistrationModel(this.deviceManager)
                {
                    PnsChannelHandle = this.PlatformPushToken,
                    VoipChannelHandle = this.PlatformVoipToken,
                    AppId = this.featureConfigService.FeatureConfig.ComServerRegistrationAppId
                };
            }
            catch (Exception e)
            {
                this.Logger.Error("Unable to create DeviceRegistrationModel to register for pushes:", e);
                return;
            }

            string serverRegistration;
            try
            {
                // No timeout is applied to this call. An empty result counts as failure and is
                // handled with isPlatformRegistration set to false.
                serverRegistration = await this.apiService.RegisterDeviceForNotifications(deviceRegistrationModel, CancellationToken.None);
                if (string.IsNullOrEmpty(serverRegistration))
                {
                    throw new Exception("No push server registration available.");
                }

                this.Logger.Debug("Device successfully registered for pushes on the server");
            }
            catch (Exception e)
            {
                await this.HandleException(e, false);
                return;
            }

            await this.UpdateRegistrationId(serverRegistration);
        }

        public async Task Unregister()
        {
            try
            {
                // Uses the cached id, which is not re-read from settings at this point.
                await this.Unregister(this.PushRegistrationId);
                this.Logger.Debug("Device unregistered from PushNotificationService");
            }
            catch (Exception ex)
            {
                this.Logger.Error("Failed to unregister device on CommunicationService. Clearing stored data anyway.", ex);
            }
            finally
            {
                // Running in finally clears everything even when the server call throws, so the
                // next Register starts again from the platform stage.
                this.settings.Remove("pushregistrationid");
                this.PushRegistrationId = string.Empty;
                this.PlatformPushToken = string.Empty;
                this.PlatformVoipToken = string.Empty;
            }
        }

        protected abstract Task<Tuple<string, string>> RegisterOnPlatformService(CancellationToken cancellationToken);

        /// <summary>
        /// Clearing all three values forces the next Register to redo both stages. If the user
        /// picks Retry, Register runs again inside this call, so repeated failures nest one dialog
        /// inside another. The failure event is logged only when the user cancels.
        /// </summary>
        protected virtual async Task HandleException(Exception exception, bool isPlatformRegistration)
        {
            this.Logger.Error("Failed to register device for push notifications.", exception);

            this.PushRegistrationId = string.Empty;
            this.PlatformPushToken = string.Empty;
            this.PlatformVoipToken = string.Empty;

            var result = await this.dialogService.ShowTwoButtonDialog(
                                   AppResources.NotficiationRegistrationErrorMessage,
                                   AppResources.ErrorPopupTitle,
                                   AppResources.Retry,
                                   AppResources.GeneralCancel);

            if (!result)
            {
                this.Logger.LogEvent(EventType.PushRegistrationFailed, MetricsType.PushRegistrationError, $"PlatformError: {isPlatformRegistration}, {exception}");
                return;
            }

            await this.Register();
        }

        private async Task Unregister(string serverRegistrationId)
        {
            if (string.IsNullOrEmpty(serverRegistrationId))
            {
                return;
            }

            await this.apiService.UnregisterDeviceForNotifications(serverRegistrationId, this.featureConfigService.FeatureConfig.ComServerRegistrationAppId, CancellationToken.None);
        }

        /// <summary>
        /// Compares the id stored in settings with the new one. For example, stored "A" and new "B"
        /// unregisters "A" on the server and then stores "B", while stored "B" and new "B" makes no
        /// server call. A failed unregistration is only warned about, and the new id is saved
        /// anyway.
        /// </summary>
        private async Task UpdateRegistrationId(string serverRegistration)
        {
            // delete the old token, if there is one
            this.PushRegistrationId = this.settings.GetValueOrDefault("pushregistrationid", string.Empty);
            if (!string.IsNullOrEmpty(this.PushRegistrationId) && this.PushRegistrationId != serverRegistration)
            {
                try
                {
                    this.Logger.Debug("New registration id detected " + serverRegistration + ". Attempting to un-register old one " + this.PushRegistrationId);
                    await this.Unregister(this.PushRegistrationId);
                }
                catch (Exception ex)
                {
                    this.Logger.Warn("Failed to un-register old push registration!", ex);
                }
            }

            this.PushRegistrationId = serverRegistration;
            this.settings.AddOrUpdateValue("pushregistrationid", serverRegistration);
        }
    }
}
