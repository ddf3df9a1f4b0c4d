/*
 * Drives the screen shown after a call ends: up to five participant images, their names and a
 * message describing how the call ended. Everything comes from the CallEndedParameter passed to
 * Initialize; any other parameter leaves the screen without data. When the parameter asks for
 * automatic closing, a timer goes back after five seconds, and Reset disposes that timer. If the
 * call ended over a missing microphone or camera permission, that permission is requested again.
 */
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using Plugin.Permissions.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Extensions;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.CallHandling
{
    public class EndedCallViewModel : BaseViewModel
    {
        /// <summary>
        /// Delay for automatic closing in milliseconds; 5000 is five seconds.
        /// </summary>
        private const int ClosedAfterMillisecondsDelay = 5000;

        private readonly IPermissions permissions;

        private Common.Timer exitTimer;

        public EndedCallViewModel(IDataManager manager, INavigationServiceAsync navigationService, ILogger logger,
            IDialogService dialogService, INotificationManager notificationManager, IConnectivity connectivity,
            IDeviceManager deviceManager, IMessenger messenger, IPermissions permissions)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            this.permissions = permissions;
        }

        private string[] images;

        public string[] Images
        {
            get
            {
                // A null array falls back to a single placeholder image, and Reset sets null to
                // get it. An empty array is returned as is, so there is no placeholder when the
                // parameter has no profiles.
                return images ??
                       new[] {ImageResources.ProfilePageUserImagePlaceholder};
            }

            set => Set(ref images, value);
        }

        private string names;

        public string Names
        {
            get => names;
            set => Set(ref names, value);
        }

        private string message;

        public string Message
        {
            get => message;
            set => Set(ref message, value);
        }

        protected override NavigationTarget NavigationTarget => NavigationTarget.EndedCallPage;

        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);

            if (parameter is CallEndedParameter callEndedParameter)
            {
                UpdateImageFromParameter(callEndedParameter);
                UpdateTextFromParameter(callEndedParameter);
                await HandleMediaPermissionException(callEndedParameter);
            }
        }

        internal override void Reset()
        {
            base.Reset();

            Images = null;
            Message = string.Empty;
            Names = string.Empty;

            // The null check covers the case where automatic closing was never requested and no
            // timer was created.
            exitTimer?.Dispose();
        }

        private void UpdateImageFromParameter(CallEndedParameter callEndedParameter)
        {
            // Only use up to five images
            Images = callEndedParameter.ProfileModels.Select(p => p.ProfileImageUrl).Take(5).ToArray();

            // The timer is started while the parameter is read, so it exists only when Initialize
            // received a CallEndedParameter with automatic closing set.
            if (callEndedParameter.AutomaticClosing)
            {
                // After ClosedAfterMillisecondsDelay the timer invokes BackButtonPressed.
                exitTimer = new Common.Timer(() => BackButtonPressed(), ClosedAfterMillisecondsDelay);
            }
        }

        private void UpdateTextFromParameter(CallEndedParameter callEndedParameter)
        {
            // A CallHandlingException carries its own error type and the profiles it affected, so
            // those are used instead of all call participants.
            if (callEndedParameter.ConferenceException is CallHandlingException exception)
            {
                Message = ConferenceErrorHelper.GetConferenceErrorString(exception.Type);
                Names = exception.AffectedProfiles.GetProfileNamesAsString(AppResources.UnknownCaller);
            }
            else
            {
                // Any other exception is first mapped to an error type; the names then come from
                // all profiles in the parameter.
                Message = ConferenceErrorHelper.GetConferenceErrorString(ConferenceErrorHelper.GetConferenceErrorType(callEndedParameter.ConferenceException));
                Names = callEndedParameter.ProfileModels.GetProfileNamesAsString(AppResources.UnknownCaller);
            }
        }

        private async Task HandleMediaPermissionException(CallEndedParameter callEndedParameter)
        {
            // Media errors of type Undefined are ignored.
            if (callEndedParameter.ConferenceException is MediaException mediaException &&
                mediaException.ExceptionType != MediaExceptionType.Undefined)
            {
                // Check for permissions again in case they were disabled
                switch (mediaException.ExceptionType)
                {
                    // Only microphone and camera permission errors lead to a request; other media
                    // error types match no case and do nothing.
                    case MediaExceptionType.MicrophonePermission:
                        await permissions.TryAuthorizeMediaUse(Permission.Microphone, DialogService);
                        return;
                    case MediaExceptionType.CameraPermission:
                        await permissions.TryAuthorizeMediaUse(Permission.Camera, DialogService);
                        return;
                }
            }
        }
    }
}
