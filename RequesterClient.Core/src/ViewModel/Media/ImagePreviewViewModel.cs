/*
 * Shows one image file for preview, editing or profile-picture cropping, and turns the result into
 * an upload. Initialize and Resume both pass a MediaPageParameter to InitializeBitmap. That method
 * resolves the file path, decodes the image on a worker thread and stores it in ResourceBitmap,
 * whose setter notifies the view and re-checks the send command. When the send command runs with a
 * crop rectangle, SaveSnapshotAsync draws the inherited annotation paths onto a copy of the
 * bitmap, crops it and, for profile pictures, resizes it. The result goes either to the account
 * manager or out as a SendFileMessage. Reset and Cleanup dispose the bitmap and, for temporary
 * media, delete the source and snapshot files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.DevicePairing;
using SelmeVex.TeleService.RequesterClient.Core.Enums;
using SelmeVex.TeleService.RequesterClient.Core.Extensions;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Messages;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Interaction;
using SkiaSharp;
using File = SelmeVex.TeleService.RequesterClient.Core.FileAccess.File;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Media
{
    public class ImagePreviewViewModel : InteractionViewModel
    {
        /// <summary>
        /// Bounds for the square profile picture, compared against the crop width in GetResizeSize.
        /// </summary>
        private const int MinProfileImageSize = 128;
        private const int MaxProfileImageSize = 800;

        private readonly IFileAccess fileAccess;
        private readonly IPairedDeviceCallManager pairedDeviceCallManager;
        private readonly IPairingManager pairingManager;
        private readonly IAccountManager accountManager;

        private SKBitmap resourceBitmap;
        private File mediaFile;
        /// <summary>
        /// True when the current parameter supplied a temporary path; it hides the submenu and lets
        /// CleanupBitmapAndTempMedia delete the files behind MediaLocation.
        /// </summary>
        private bool isTemporaryFile;

        public event EventHandler<BitmapChangedEventArgs> ResourceBitmapChanged
        {
            add { EventManager.AddEventHandler("ResourceBitmapChanged", value); }
            remove { EventManager.RemoveEventHandler("ResourceBitmapChanged", value); }
        }

        public FileViewerMode ViewerMode { get; private set; }

        public SKBitmap ResourceBitmap
        {
            get => resourceBitmap;
            set
            {
                resourceBitmap = value;

                // Raises ResourceBitmapChanged with the new bitmap, which is null after cleanup,
                // so subscribers can drop the old image.
                OnResouceBitmapChanged();

                // Send and zoom depend on a bitmap being present, so every assignment re-evaluates
                // them.
                SendButtonCommand.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(IsSendAvailable));
                RaisePropertyChanged(nameof(IsZoomAvailable));
            }
        }

        public string MediaLocation { get; private set; }
        public long TargetIncidentId { get; protected set; }

        public override bool IsBackButtonVisible => true;
        public SafeCommandAsync<SKRectI> SendButtonCommand { get; }
        public ICommand SubmenuCommand { get; }
        public ICommand ShareMediaCommand { get; }
        /// <summary>
        /// The submenu's only action sends the stored file to a paired device, so it is hidden for
        /// profile pictures, for temporary files without a stored file record, and when no device
        /// is paired.
        /// </summary>
        public bool IsSubmenuVisible => ViewerMode != FileViewerMode.ProfilePicturePreview && !isTemporaryFile && pairingManager.State == DevicePairingState.Paired;

        public string Title => ViewerMode != FileViewerMode.ProfilePicturePreview ? AppResources.ImagePreviewHeader : AppResources.ProfileImagePreviewHeader;
        /// <summary>
        /// The title shows for profile pictures in any annotation mode, and for other non-library
        /// modes only while annotation is off.
        /// </summary>
        public bool IsTitleVisible => ViewerMode == FileViewerMode.ProfilePicturePreview || (ViewerMode != FileViewerMode.DefaultLibrary && Mode == AnnotationMode.Off);
        public bool IsSendAvailable => ResourceBitmap != null && ViewerMode != FileViewerMode.DefaultLibrary;

        public File MediaFile
        {
            get => mediaFile;
            private set => Set(ref mediaFile, value);
        }

        public bool IsEditable => ViewerMode == FileViewerMode.MediaEditPreview || ViewerMode == FileViewerMode.ProfilePicturePreview;

        public override bool IsZoomAvailable => base.IsZoomAvailable && ResourceBitmap != null;
        protected override NavigationTarget NavigationTarget => NavigationTarget.ImagePreviewPage;

        public ImagePreviewViewModel(
            IDataManager manager,
            INavigationServiceAsync navigationService,
            ILogger logger,
            IDialogService dialogService,
            IFileAccess fileAccess,
            INotificationManager notificationManager,
            IConnectivity connectivity,
            IDeviceManager deviceManager,
            IPairedDeviceCallManager pairedDeviceCallManager,
            IPairingManager pairingManager,
            IAccountManager accountManager,
            GalaSoft.MvvmLight.Messaging.IMessenger messenger)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            this.fileAccess = fileAccess;
            this.pairingManager = pairingManager;
            this.accountManager = accountManager;
            this.pairedDeviceCallManager = pairedDeviceCallManager;

            // Sending is enabled only while connected; OnConnectivityChanged re-runs this check
            // when the connection changes.
            SendButtonCommand = new SafeCommandAsync<SKRectI>(SendSnapshotAsync, () => Connectivity.IsConnected);
            SubmenuCommand = new SafeCommandAsync(OnSubmenuClicked);
            ShareMediaCommand = new SafeCommand(() => { this.fileAccess.OpenFileWithChooser(MediaLocation, true); });

            RegisterConnectivityEvent(OnConnectivityChanged);
        }

        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);
            if (parameter is MediaPageParameter param)
            {
                await InitializeBitmap(param);
            }
        }

        public override async Task BackButtonPressed()
        {
            // Back first leaves annotation mode and stays on the page; only a second press
            // navigates away.
            if (Mode != AnnotationMode.Off)
            {
                ToggleAnnotationMode(AnnotationMode.Off);
                return;
            }

            if (ViewerMode == FileViewerMode.MediaPreview || ViewerMode == FileViewerMode.MediaEditPreview)
            {
                // On UWP the dismiss message is not sent for preview modes.
                if (!DeviceManager.IsUWP)
                {
                    Messenger.Default.Send(new MediaPreviewDismissedMessage());
                }
            }

            await base.BackButtonPressed();
        }

        public override async Task Resume(object parameter = null)
        {
            await base.Resume(parameter);
            if (parameter is MediaPageParameter param)
            {
                await InitializeBitmap(param);
            }
        }

        public override void Cleanup()
        {
            base.Cleanup();
            Reset();
        }

        internal override void Reset()
        {
            base.Reset();

            MediaFile = null;
            // DefaultLibrary is the mode in which IsSendAvailable is false, so a reset view model
            // offers no send.
            ViewerMode = FileViewerMode.DefaultLibrary;

            // Called with the default argument, so temporary media is deleted as well as the
            // bitmap.
            CleanupBitmapAndTempMedia();

            // MediaLocation has a plain private setter, so its change is announced here after
            // cleanup may have cleared it.
            RaisePropertyChanged(nameof(MediaLocation));
        }

        protected override void ToggleAnnotationMode(AnnotationMode annotationMode)
        {
            base.ToggleAnnotationMode(annotationMode);
            // Both properties depend on Mode, which the base toggle changes.
            RaisePropertyChanged(nameof(IsSendAvailable));
            RaisePropertyChanged(nameof(IsTitleVisible));
        }

        /// <summary>
        /// The preview has no remote peer, so annotation points are not forwarded anywhere.
        /// </summary>
        protected override void SendData(PointData point, Guid? receiverUserId = null)
        {
            // Nothing to draw on so just drop it
        }

        protected override SKPoint ConvertToImageCoordinates(float x, float y)
        {
            // The view's coordinates are used directly as image coordinates, with no scaling.
            return new SKPoint(x, y);
        }

        private async Task InitializeBitmap(MediaPageParameter mediaPageParameter)
        {
            ViewerMode = mediaPageParameter.ViewerMode;
            MediaFile = mediaPageParameter.File;
            TargetIncidentId = mediaPageParameter.TargetIncidentId;
            // A non-empty temporary path takes priority over the file record; otherwise the path
            // comes from fileAccess for MediaFile.
            isTemporaryFile = !string.IsNullOrEmpty(mediaPageParameter.TemporaryMediaPath);
            MediaLocation = isTemporaryFile ? mediaPageParameter.TemporaryMediaPath : fileAccess.GetAbsolutePath(MediaFile);

            RaisePropertyChanged(nameof(IsSendAvailable));

            RaisePropertyChanged(nameof(Title));
            RaisePropertyChanged(nameof(IsTitleVisible));
            RaisePropertyChanged(nameof(IsEditable));
            RaisePropertyChanged(nameof(IsSubmenuVisible));

            // Without a location no decoding happens and ResourceBitmap keeps its current value.
            if (string.IsNullOrEmpty(MediaLocation))
            {
                return;
            }

            try
            {
                IsLoading = true;

                // Decoding runs off the calling thread; the ResourceBitmap setter, and the
                // notifications it raises, therefore run on that worker thread.
                await Task.Run(() =>
                {
                    using var originalStream = new SKFileStream(MediaLocation);
                    using var data = SKData.Create(originalStream);
                    using var codec = SKCodec.Create(data);
                    var orgBitmap = SKBitmap.Decode(codec);
                    // The codec's encoded origin is passed to WithOrientationRespect, and that
                    // result, not the raw decode, becomes the displayed bitmap.
                    ResourceBitmap = orgBitmap.WithOrientationRespect(codec.EncodedOrigin);
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to load image", ex);
                // On any load failure the user sees the file name in an error dialog and the page
                // is left.
                await DialogService.ShowError(string.Format(AppResources.ErrorImagePreviewLoad, Path.GetFileName(MediaLocation)));

                await NavigationService.GoBack();
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task OnSubmenuClicked()
        {
            var options = new Dictionary<string, int>
            {
                { AppResources.SendFileToPairedDevice, 1 },
            };

            var result = await DialogService.ShowActionSheet(options);
            // A result of -1 ends without sending; any other result sends, since only one option
            // is offered.
            if (result == -1)
            {
                return;
            }

            await pairedDeviceCallManager.SendFile(TargetIncidentId, mediaFile.Id, mediaFile.Name, mediaFile.CreateDate);
        }

        private void OnResouceBitmapChanged()
        {
            EventManager.RaiseEvent(this, new BitmapChangedEventArgs(ResourceBitmap, ViewerMode), "ResourceBitmapChanged", true);
        }

        private void CleanupBitmapAndTempMedia(bool cleanupTempMedia = true)
        {
            // The bitmap is disposed before the property is cleared, and the setter then reports
            // null to listeners.
            ResourceBitmap?.Dispose();

            ResourceBitmap = null;

            // Non-temporary files belong to the library and are never deleted here; callers can
            // also pass false to keep temporary media.
            if (!cleanupTempMedia || !isTemporaryFile)
            {
                return;
            }

            // The snapshot path is rebuilt from MediaLocation, so it must run before MediaLocation
            // is cleared below.
            var snapshotLocation = GetTempSnapshotLocation();
            fileAccess.DeleteFile(snapshotLocation);
            fileAccess.DeleteFile(MediaLocation);
            MediaLocation = null;
            isTemporaryFile = false;
        }

        private async Task SendSnapshotAsync(SKRectI cropMask)
        {
            try
            {
                IsLoading = true;

                // May return the original MediaLocation unchanged when nothing was edited, or null
                // when no bitmap is loaded.
                var snapshotLocation = await SaveSnapshotAsync(cropMask);

                if (ViewerMode == FileViewerMode.ProfilePicturePreview)
                {
                    // Profile uploads are awaited here with the back-navigation token; the return
                    // still passes through the finally block.
                    await RegisterTask(accountManager.UpdateProfileImage(snapshotLocation, BackNavigationCancellationToken));
                    return;
                }

                // For incident uploads the file is handed over by message, so the snapshot file
                // must outlive this page.
                Messenger.Default.Send(new SendFileMessage(snapshotLocation, TargetIncidentId));
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to send edited image", ex);
                HandleApiException(ex, nameof(SendSnapshotAsync));
            }
            finally
            {
                IsLoading = false;

                // The finally block always runs, so the page navigates back and clears the bitmap
                // whether the send worked or failed.
                await NavigationService.GoBackUntil(ViewerMode == FileViewerMode.ProfilePicturePreview
                        ? NavigationTarget.ProfilePage
                        : NavigationTarget.IncidentPage);

                // Temporary media is deleted only after a profile upload; for incident uploads the
                // files may still be read by the SendFileMessage receiver.
                CleanupBitmapAndTempMedia(ViewerMode == FileViewerMode.ProfilePicturePreview);
            }
        }

        private async Task<string> SaveSnapshotAsync(SKRectI cropMask)
        {
            if (ResourceBitmap == null)
            {
                return null;
            }

            // Empty outside profile mode, so no resize happens for incident images.
            var resizeSize = GetResizeSize(cropMask.Size);

            // No annotations, a crop covering the whole bitmap and no resize mean nothing changed,
            // so the original file is sent without re-encoding.
            if (!AnnotationPaths.Any() && cropMask == ResourceBitmap.Info.Rect && resizeSize == SKSizeI.Empty)
            {
                return MediaLocation;
            }

            var snapshotLocation = GetTempSnapshotLocation();
            // Clears any leftover snapshot so the new one is written to an empty file.
            fileAccess.DeleteFile(snapshotLocation);

            var extension = Path.GetExtension(MediaLocation);
            // Only the exact extension ".jpg" selects JPEG; every other extension is encoded as
            // PNG.
            var encodedImageFormat = extension == ".jpg" ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png;

            await Task.Run(() =>
            {
                // Annotations are drawn onto a copy so the displayed ResourceBitmap stays
                // unmarked.
                using var bitmap = ResourceBitmap.Copy();
                using (var canvas = new SKCanvas(bitmap))
                {
                    foreach (var annotationItem in AnnotationPaths)
                    {
                        canvas.DrawPath(annotationItem.Item1, annotationItem.Item2);
                    }

                    canvas.Flush();
                }

                var cropBitmap = new SKBitmap(cropMask.Width, cropMask.Height);
                if (!cropMask.IsEmpty)
                {
                    using var canvas = new SKCanvas(cropBitmap);
                    // Copies the cropMask region of the annotated bitmap into the new bitmap at
                    // its origin, keeping the same size.
                    canvas.DrawBitmap(bitmap, cropMask, SKRect.Create(cropMask.Size));
                    canvas.Flush();
                }

                var resizeBitmap = cropBitmap;
                if (!resizeSize.IsEmpty)
                {
                    // After resizing, the cropped bitmap is no longer needed and is disposed;
                    // without a resize, resizeBitmap is the crop itself and is disposed by the
                    // using below.
                    using (cropBitmap)
                    {
                        resizeBitmap = cropBitmap.Resize(new SKImageInfo(resizeSize.Width, resizeSize.Height), SKFilterQuality.High);
                    }
                }

                using (resizeBitmap)
                using (var image = SKImage.FromBitmap(resizeBitmap))
                using (var data = image.Encode(encodedImageFormat, 90))
                using (var stream = System.IO.File.OpenWrite(snapshotLocation))
                {
                    data.SaveTo(stream);
                }
            });

            return snapshotLocation;
        }

        private string GetTempSnapshotLocation()
        {
            // The snapshot lives in the temp folder under a name derived from MediaLocation, so
            // the same call in cleanup finds it again.
            var fileName = Path.GetFileNameWithoutExtension(MediaLocation) + "_temp." + Path.GetExtension(MediaLocation);
            return Path.Combine(fileAccess.TempFolder, fileName);
        }

        private SKSizeI GetResizeSize(SKSizeI cropMaskSize)
        {
            // Outside profile mode the result is SKSizeI.Empty, which means "do not resize".
            if (ViewerMode != FileViewerMode.ProfilePicturePreview)
            {
                return SKSizeI.Empty;
            }

            // Only the width is checked and the result is square: a 100 px wide crop becomes
            // 128x128, a 1000 px wide crop becomes 800x800.
            if (cropMaskSize.Width < MinProfileImageSize)
            {
                return new SKSizeI(MinProfileImageSize, MinProfileImageSize);
            }

            if (cropMaskSize.Width > MaxProfileImageSize)
            {
                return new SKSizeI(MaxProfileImageSize, MaxProfileImageSize);
            }

            // A width within range keeps the crop size, e.g. 300x200 stays 300x200; being
            // non-empty, it still forces a re-encode and a resize to the same size.
            return cropMaskSize;
        }

        private void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            SendButtonCommand.RaiseCanExecuteChanged();
        }
    }
}
