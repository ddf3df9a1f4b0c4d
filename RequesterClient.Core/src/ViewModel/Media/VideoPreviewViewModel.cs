/*
 * Plays a single video file through IMediaManager and offers sending it to an incident, sharing
 * it, or sending it to a paired device. Initialize stops any running playback, then both
 * Initialize and Resume pass a MediaPageParameter to UpdateMediaSource, which resolves the path
 * and starts playback. Player state events keep IsVideoPlaying current and stop playback when an
 * item finishes. VideoControlCommand maps the current player state to play, pause or resume. The
 * player subscriptions made in the constructor are removed again in Cleanup.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MediaManager;
using MediaManager.Media;
using MediaManager.Playback;
using MediaManager.Player;
using MediaManager.Video;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.DevicePairing;
using SelmeVex.TeleService.RequesterClient.Core.Enums;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Messages;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using Plugin.Connectivity.Abstractions;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Media
{
    public class VideoPreviewViewModel : BaseViewModel
    {
        private readonly IPairedDeviceCallManager pairedDeviceCallManager;
        private readonly IPairingManager pairingManager;
        private readonly IFileAccess fileAccess;
        private readonly IMediaManager mediaManager;
        private File mediaFile;
        private long incidentId;
        /// <summary>
        /// True for MediaPreview and MediaEditPreview modes; it enables sending and the dismiss
        /// message on back.
        /// </summary>
        private bool isPreview;
        private bool isTemporaryFile;
        private string mediaSource;

        public override bool IsBackButtonVisible => true;

        public SafeCommandAsync SubmenuCommand { get; }
        public SafeCommandAsync SendButtonCommand { get; }
        public SafeCommandAsync ShareMediaCommand { get; }
        public SafeCommandAsync VideoControlCommand { get; }
        public bool IsSubmenuVisible => !isTemporaryFile && pairingManager.State == DevicePairingState.Paired;
        /// <summary>
        /// Kept current by VideoPlayerStateChanged, which raises the change on every player state
        /// event.
        /// </summary>
        public bool IsVideoPlaying => mediaManager.State == MediaPlayerState.Playing;

        public File MediaFile
        {
            get => mediaFile;
            private set => Set(ref mediaFile, value);
        }

        public bool IsSendAvailable => isPreview;

        protected override NavigationTarget NavigationTarget => NavigationTarget.VideoPreviewPage;

        public VideoPreviewViewModel(
            IDataManager manager,
            INavigationServiceAsync navigationService,
            ILogger logger,
            IDialogService dialogService,
            INotificationManager notificationManager,
            IConnectivity connectivity,
            IDeviceManager deviceManager,
            IPairedDeviceCallManager pairedDeviceCallManager,
            IPairingManager pairingManager,
            IFileAccess fileAccess,
            IMessenger messenger,
            IMediaManager mediaManager)
                : base(
                      manager,
                      navigationService,
                      logger,
                      dialogService,
                      notificationManager,
                      connectivity,
                      deviceManager,
                      messenger)
        {
            this.pairingManager = pairingManager;
            this.fileAccess = fileAccess;
            this.mediaManager = mediaManager;
            // These handlers stay attached for the life of the view model and are removed in
            // Cleanup.
            this.mediaManager.StateChanged += VideoPlayerStateChanged;
            this.mediaManager.MediaItemFinished += VideoFinished;
            this.pairedDeviceCallManager = pairedDeviceCallManager;
            SubmenuCommand = new SafeCommandAsync(OnSubmenuClicked);
            SendButtonCommand = new SafeCommandAsync(SendImage);
            ShareMediaCommand = new SafeCommandAsync(() => this.fileAccess.OpenFileWithChooser(mediaSource, true));
            VideoControlCommand = new SafeCommandAsync(ChangeVideoPlayingState);
        }

        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);
            // Any earlier video is stopped before a new source is loaded; Resume skips this step
            // and only reloads when given a parameter.
            await TryStopVideo();
            await UpdateMediaSource(parameter);
        }

        public override async Task Resume(object parameter = null)
        {
            await base.Resume(parameter);
            await UpdateMediaSource(parameter);
        }

        public override void Cleanup()
        {
            base.Cleanup();
            mediaManager.StateChanged -= VideoPlayerStateChanged;
            mediaManager.MediaItemFinished -= VideoFinished;
            Reset();
        }

        public override Task BackButtonPressed()
        {
            // The dismiss message goes out only for preview modes and never on UWP.
            if (isPreview && !DeviceManager.IsUWP)
            {
                Messenger.Default.Send(new MediaPreviewDismissedMessage());
            }

            return base.BackButtonPressed();
        }

        public override async Task NavigateBack()
        {
            // Playback is stopped before leaving, so the video does not keep running after the
            // page is gone.
            await TryStopVideo();
            await base.NavigateBack();
        }

        public async Task SendImage()
        {
            // Sends the raw path with the incident id taken from the last parameter, then returns
            // to the incident page.
            Messenger.Default.Send(new SendFileMessage(mediaSource, incidentId));
            await NavigationService.GoBackUntil(NavigationTarget.IncidentPage);
        }

        internal override void Reset()
        {
            base.Reset();

            MediaFile = null;
            mediaSource = null;
            isPreview = false;
            IsLoading = false;
        }

        private async Task OnSubmenuClicked()
        {
            var options = new Dictionary<string, int>
            {
                { AppResources.SendFileToPairedDevice, 1 },
            };

            var result = await DialogService.ShowActionSheet(options);
            if (result == -1)
            {
                return;
            }

            await pairedDeviceCallManager.SendFile(incidentId, mediaFile.Id, mediaFile.Name, mediaFile.CreateDate);
        }

        private async Task UpdateMediaSource(object parameter)
        {
            // Any other parameter, including null, leaves the current source and playback as they
            // are.
            if (!(parameter is MediaPageParameter mediaPageParameter))
            {
                return;
            }

            IsLoading = true;

            incidentId = mediaPageParameter.TargetIncidentId;

            isPreview = mediaPageParameter.ViewerMode == FileViewerMode.MediaPreview ||
                       mediaPageParameter.ViewerMode == FileViewerMode.MediaEditPreview;
            RaisePropertyChanged(nameof(IsSendAvailable));

            MediaFile = mediaPageParameter.File;
            isTemporaryFile = !string.IsNullOrEmpty(mediaPageParameter.TemporaryMediaPath);
            RaisePropertyChanged(nameof(IsSubmenuVisible));
            // A temporary path wins over the file record, as in the image preview.
            var mediaPath = !isTemporaryFile ? fileAccess.GetAbsolutePath(MediaFile) : mediaPageParameter.TemporaryMediaPath;
            mediaSource = mediaPath;

            if (DeviceManager.IsIOS && !mediaPath.StartsWith("file://", StringComparison.CurrentCulture))
            {
                mediaPath = "file://" + mediaPath;
            }

            try
            {
                mediaManager.MediaPlayer.VideoAspect = VideoAspectMode.AspectFit;
                await TryPlayVideo(mediaPath);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to play media " + mediaSource, ex);
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void VideoPlayerStateChanged(object sender, StateChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(IsVideoPlaying));
        }

        /// <summary>
        /// Runs as an async event handler; TryStopVideo catches its own errors, so nothing escapes
        /// from here.
        /// </summary>
        private async void VideoFinished(object sender, MediaItemEventArgs e)
        {
            await TryStopVideo();
        }

        private async Task TryStopVideo()
        {
            try
            {
                // A stopped player is left alone, so no Stop call is made twice.
                if (mediaManager.State == MediaPlayerState.Stopped)
                {
                    return;
                }

                await mediaManager.Stop();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to stop media playback", ex);
            }
        }

        private async Task TryPlayPauseVideo()
        {
            try
            {
                // PlayPause is not sent to a stopped player; ChangeVideoPlayingState restarts that
                // case through TryPlayVideo.
                if (mediaManager.State == MediaPlayerState.Stopped)
                {
                    return;
                }

                await mediaManager.PlayPause();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to play/pause media playback", ex);
            }
        }

        private async Task TryPlayVideo(string mediaPath = null)
        {
            try
            {
                // Without a path the parameterless Play is used, which restarts the source already
                // loaded instead of loading a new one.
                if (string.IsNullOrEmpty(mediaPath))
                {
                    await mediaManager.Play();
                    return;
                }

                await mediaManager.Play(mediaPath);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to play media playback", ex);
            }
        }
        
        private async Task ChangeVideoPlayingState()
        {
            // Stopped restarts playback, Paused and Playing toggle, and loading, buffering or
            // failed states only log a debug message.
            switch (mediaManager.State)
            {
                case MediaPlayerState.Stopped:
                    await TryPlayVideo();
                    break;

                case MediaPlayerState.Paused:
                case MediaPlayerState.Playing:
                    await TryPlayPauseVideo();
                    break;

                case MediaPlayerState.Loading:
                case MediaPlayerState.Buffering:
                case MediaPlayerState.Failed:
                default:
                    Logger.Debug("No VideoPlayer operation supported in current state");
                    break;
            }
        }
    }
}
