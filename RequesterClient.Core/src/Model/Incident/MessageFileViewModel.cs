/*
 * Drives a chat message that carries a file through three states (not downloaded, downloading,
 * downloaded) and derives its icon, automation id, action button visibility and size label from
 * them. A tap downloads or opens the file depending on state, and a long press offers to delete
 * one's own file. Initialize picks up a cached file and fetches metadata when the message has
 * neither a size nor a thumbnail. When the server reports the file gone, or after a deletion, the
 * message is read again, and if it has become a text message it replaces this entry in the shared
 * message list.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using Refit;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Common.Exception;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Repository;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Incidents;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Media;
using TeleService.Shared.Permissions;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.Incident
{
    public class MessageFileViewModel : MessageViewModel
    {
        private readonly INavigationServiceAsync navigationService;
        private readonly IFileAccess fileAccess;
        private readonly IRepository repository;
        private readonly IMessageManager messageManager;
        private readonly IDialogService dialogService;
        private readonly IFileManager fileManager;
        private readonly IDeviceManager deviceManager;
        private readonly IApiService apiService;
        private readonly IAccountManager accountManager;
        private readonly ILogger logger;
        /// <summary>
        /// Setting it through State notifies the properties that depend on it, while
        /// HandleFileAsync and the download and open guards read this field directly.
        /// </summary>
        private MessageFileModelState state;
        /// <summary>
        /// Set either through the File setter or directly by OpenFile, and the direct write raises
        /// no notifications and leaves State as it is.
        /// </summary>
        private File file;
        private string transferProgress;
        private bool isThumbnailLoaded;

        public MessageFileModelState State
        {
            get => state;
            set
            {
                if (Set(ref state, value))
                {
                    RaisePropertyChanged(nameof(IsActionButtonVisible));
                    RaisePropertyChanged(nameof(ThumbnailIcon));
                    RaisePropertyChanged(nameof(ThumbnailIconAutomationId));
                }
            }
        }

        public string ThumbnailIcon
        {
            get
            {
                // Shows no icon while downloading and a download icon until the file is present;
                // after that the icon is chosen by the media type of MimeType.
                if (State == MessageFileModelState.Downloading)
                {
                    return null;
                }

                if (State == MessageFileModelState.NotDownloaded)
                {
                    return ImageResources.IconChatImageDownload;
                }

                switch (File.GetMediaType(MimeType))
                {
                    case MediaType.Image:
                        return ImageResources.IconChatImageThumbnail;
                    case MediaType.Video:
                        return ImageResources.IconMediaVideoWhite;
                    default:
                        return ImageResources.IconChatDocWhite;
                }
            }
        }

        public string ThumbnailIconAutomationId
        {
            // Follows the same cases as ThumbnailIcon, giving each icon its own automation id.
            get
            {
                if (State == MessageFileModelState.Downloading)
                {
                    return string.Empty;
                }

                if (State == MessageFileModelState.NotDownloaded)
                {
                    return "Download";
                }

                switch (File.GetMediaType(MimeType))
                {
                    case MediaType.Image:
                        return "Thumbnail";
                    case MediaType.Video:
                        return "Play";
                    default:
                        return "File";
                }
            }
        }

        /// <summary>
        /// Equivalent to: thumbnail not loaded, or state not Downloaded; the button is hidden only
        /// for a downloaded file whose thumbnail has loaded.
        /// </summary>
        public bool IsActionButtonVisible => isThumbnailLoaded && state != MessageFileModelState.Downloaded || !isThumbnailLoaded;

        public SafeCommandAsync FileHandleCommand { get; }

        public SafeCommandAsync LongPressCommand { get; }

        public SafeCommand ThumbnailLoadedCommand { get; }

        public bool IsThumbnailLoaded
        {
            get => isThumbnailLoaded;
            set
            {
                Set(ref isThumbnailLoaded, value);
                RaisePropertyChanged(nameof(IsActionButtonVisible));
            }
        }

        public File File
        {
            get => file;
            set
            {
                // An unchanged reference leaves the state alone; otherwise the state follows
                // whether the file is present locally.
                if (!Set(ref file, value))
                {
                    return;
                }

                if (file == null)
                {
                    State = MessageFileModelState.NotDownloaded;
                    return;
                }

                // A File object whose content is missing locally still counts as not downloaded.
                if (!fileAccess.FileExists(file))
                {
                    State = MessageFileModelState.NotDownloaded;
                    return;
                }

                State = MessageFileModelState.Downloaded;
                RaisePropertyChanged(nameof(MimeType));
                RaisePropertyChanged(nameof(ThumbnailUrl));
            }
        }

        public string TransferProgress
        {
            get => transferProgress;
            private set => Set(ref transferProgress, value);
        }

        public string ThumbnailUrl
        {
            get
            {
                if (Model.Thumbnail.HasValue)
                {
                    // Builds the server URL from the thumbnail Guid in D format (hyphenated, no
                    // braces); the result is empty when the message has no thumbnail.
                    return $"{ApiConfigurationManager.BusinessServiceUrl}/api/0.1/files/{Model.Thumbnail.Value:D}";
                }

                return string.Empty;
            }
        }

        public string MimeType => File?.MimeType ?? Model.MimeType;

        public MessageFileViewModel(MessageModel messageModel, INavigationServiceAsync navigationService, IFileAccess fileAccess, IRepository repository, IDialogService dialogService, IFileManager fileManager, IMessageManager messageManager, IDeviceManager deviceManager, IApiService apiService, IAccountManager accountManager, ILogger logger)
            : base(messageModel)
        {
            this.logger = logger.Tag(nameof(MessageFileViewModel));
            this.apiService = apiService;
            this.navigationService = navigationService;
            this.fileAccess = fileAccess;
            this.repository = repository;
            this.dialogService = dialogService;
            this.fileManager = fileManager;
            this.messageManager = messageManager;
            this.deviceManager = deviceManager;
            this.accountManager = accountManager;
            FileHandleCommand = new SafeCommandAsync(HandleFileAsync);
            ThumbnailLoadedCommand = new SafeCommand(() => IsThumbnailLoaded = true);
            LongPressCommand = new SafeCommandAsync(HandleLongPress);
            // Fills in the size label before any transfer happens.
            UpdateTransferProgress(0);
        }

        public void UpdateTransferProgress(long bytesReceivedOrSent)
        {
            // Without a known size the label is left unchanged.
            if (!Model.FileSize.HasValue)
            {
                return;
            }

            var fileSize = Model.FileSize.Value;
            // Files of 1,000,000 bytes or more use MB with the culture's default decimals, and
            // smaller ones use whole KB in thousands of bytes; e.g. a 500,000-byte file with
            // 250,000 bytes received shows "250/500 KB", and at 0 or on completion just "500 KB".
            var divider = fileSize >= 1000000 ? (double)1000000 : 1000;
            var unit = fileSize >= 1000000 ? " MB" : " KB";
            var format = fileSize >= 1000000 ? "F" : "0";
            var progress = bytesReceivedOrSent == 0 || bytesReceivedOrSent >= fileSize ? (fileSize / divider).ToString(format) + unit : (bytesReceivedOrSent / divider).ToString(format) + "/" + (fileSize / divider).ToString(format) + unit;
            // The assignment is moved to the main thread, since this method is also passed to
            // DownloadFile as the progress callback.
            deviceManager.InvokeOnMainThread(() => TransferProgress = progress);
        }

        public async Task DeleteFile(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Deletion is offered only for the user's own messages and only with the
            // DeleteOwnFilesInChat permission; otherwise the method returns silently.
            if (!Model.IsMine || !accountManager.HasPermission(Permission.DeleteOwnFilesInChat))
            {
                return;
            }

            var options = new System.Collections.Generic.Dictionary<string, int> { { AppResources.DeleteFile, 0 }, { AppResources.GeneralCancel, 1 } };
            // Only the choice mapped to 0, Delete, goes ahead; Cancel or any other result ends
            // here.
            if (await dialogService.ShowActionSheet(options, -1) == 0)
            {
                // The message content holds the file id, so content that is not a Guid makes
                // deletion do nothing.
                if (!Guid.TryParse(Model.Content, out var fileId))
                {
                    return;
                }

                try
                {
                    await apiService.DeleteFileAsync(fileId, cancellationToken);
                    // After the server deletes the file, the message is read again so the list can
                    // swap in its replacement.
                    await UpdateDeletedFileMessage(cancellationToken);
                }
                catch (Exception ex)
                {
                    // Any failure, including cancellation, is logged with the id and reported as a
                    // generic error.
                    logger.Error($"Failed to delete the file with Id {fileId}", ex);
                    await dialogService.ShowError(AppResources.ErrorUnknown);
                }
            }
        }

        public async Task Initialize()
        {
            if (Guid.TryParse(Model.Content, out var fileId))
            {
                // A file already in the message manager's cache is reused, and assigning it sets
                // State through the File setter.
                if (messageManager.CachedFiles.TryGetValue(fileId, out var cachedFile))
                {
                    File = cachedFile;
                }

                // Metadata is fetched only when the message knows neither its size nor its
                // thumbnail.
                if (!Model.FileSize.HasValue && !Model.Thumbnail.HasValue)
                {
                    logger.Debug("Update File MetaData");
                    await UpdateFileMetadata();
                }
            }
        }

        private Task HandleLongPress()
        {
            return DeleteFile();
        }

        private async Task UpdateFileMetadata()
        {
            try
            {
                // Marks Downloading while this runs, which hides the icon and makes taps do
                // nothing; the finally block resets the state to NotDownloaded whatever the
                // outcome.
                State = MessageFileModelState.Downloading;
                // Asks the server for a single message, with take 1 and skip 1 counted from
                // Model.Id + 1, and uses that message's file metadata.
                var messageList = (await apiService.GetIncidentMessages(Model.IncidentId, take: 1, skip: 1, startFromMessageId: (Model.Id + 1).ToString()))?.FirstOrDefault();
                if (messageList == null)
                {
                    logger.Error("Failed to update MessageFileViewModel with file metadata");
                    return;
                }

                // The metadata goes into the stored entity, the size label is recomputed and the
                // model is saved before the bindings are refreshed.
                Model.Entity.FileMetadata = messageList.FileMetadata;
                UpdateTransferProgress(0);
                await repository.InsertOrUpdateAsync(Model);
                RaisePropertyChanged(nameof(MimeType));
                RaisePropertyChanged(nameof(ThumbnailUrl));
            }
            catch (Exception ex)
            {
                logger.Error("Failed to update MessageFileViewModel with file metadata", ex);
            }
            finally
            {
                State = MessageFileModelState.NotDownloaded;
            }
        }

        private Task HandleFileAsync()
        {
            // NotDownloaded downloads, Downloaded opens, and taps made while Downloading do
            // nothing.
            switch (state)
            {
                case MessageFileModelState.NotDownloaded:
                    return DownloadFile();
                case MessageFileModelState.Downloaded:
                    return OpenFile();
                default:
                    return Task.CompletedTask;
            }
        }

        private async Task DownloadFile()
        {
            // Stops a second download from starting while one is running or after one has
            // finished.
            if (state == MessageFileModelState.Downloaded || state == MessageFileModelState.Downloading)
            {
                return;
            }

            if (string.IsNullOrEmpty(Content))
            {
                await dialogService.ShowError(AppResources.FileDownloadError);
                return;
            }

            State = MessageFileModelState.Downloading;
            File tempFile;
            try
            {
                // Guid.Parse sits inside the try, so content that is not a Guid ends in the
                // default path of HandleDownloadException; UpdateTransferProgress is passed in as
                // the progress callback, and ConfigureAwait(false) lets the code after the await
                // resume off the captured context.
                tempFile = await fileManager.DownloadFile(Guid.Parse(Content), Model.IncidentId, Model.CreateDateTime, UpdateTransferProgress).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                await HandleDownloadException(e);
                return;
            }

            // The downloaded file is saved but not assigned to File; OpenFile later loads it by id
            // while the field is still null.
            State = MessageFileModelState.Downloaded;
            await repository.InsertOrUpdateAsync(tempFile).ConfigureAwait(false);
        }

        private async Task HandleDownloadException(Exception downloadException)
        {
            logger.Error("File download error", downloadException);
            // Forbidden, not found and HTTP 404 are treated as a removed file, and the message is
            // read again with no error dialog; any other failure, or a failed re-read, resets the
            // state and shows a download error.
            switch (downloadException)
            {
                case AccessForbiddenException _:
                case NotFoundException _:
                case ApiException apiException when apiException.StatusCode == HttpStatusCode.NotFound:
                    try
                    {
                        await UpdateDeletedFileMessage(CancellationToken.None);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Deleted file metadata update error", e);
                        // Jumps to the default case, so a failed re-read still resets the state
                        // and tells the user.
                        goto default;
                    }

                    State = MessageFileModelState.NotDownloaded;
                    UpdateTransferProgress(0);
                    break;
                default:
                    State = MessageFileModelState.NotDownloaded;
                    UpdateTransferProgress(0);
                    await dialogService.ShowError(AppResources.FileDownloadError);
                    break;
            }
        }

        private async Task OpenFile()
        {
            if (state != MessageFileModelState.Downloaded)
            {
                return;
            }

            if (!Guid.TryParse(Model.Content, out var fileId))
            {
                return;
            }

            try
            {
                if (file == null)
                {
                    // Assigns the field directly, bypassing the File setter's notifications and
                    // state update.
                    file = await fileManager.LoadFileById(fileId);
                }

                // Images and videos open in the preview pages, read-only when the
                // IncidentViewModel taken from the IoC container is read-only; other types go to
                // the system chooser.
                switch (File.GetMediaType(file))
                {
                    case MediaType.Image:
                        await navigationService.NavigateTo(NavigationTarget.ImagePreviewPage, new MediaPageParameter(file, file.IncidentId, SimpleIoc.Default.GetInstance<IncidentViewModel>().IsReadOnly ? FileViewerMode.ReadOnly : FileViewerMode.Edit));
                        break;
                    case MediaType.Video:
                        await navigationService.NavigateTo(NavigationTarget.VideoPreviewPage, new MediaPageParameter(file, file.IncidentId, SimpleIoc.Default.GetInstance<IncidentViewModel>().IsReadOnly ? FileViewerMode.ReadOnly : FileViewerMode.Edit));
                        break;
                    default:
                        await fileAccess.OpenFileWithChooser(file);
                        break;
                }
            }
            catch (Exception)
            {
                // Any failure, in loading or in navigation, shows the open error and is not
                // logged.
                await dialogService.ShowError(AppResources.FileOpenErrorNotificiation);
            }
        }

        private async Task UpdateDeletedFileMessage(CancellationToken cancellationToken)
        {
            // Reads the same single message as UpdateFileMetadata; only a Text result counts as
            // the replacement for a removed file, and any other result, including null, leaves the
            // list alone.
            var messageList = (await apiService.GetIncidentMessages(Model.IncidentId, take: 1, skip: 1, startFromMessageId: (Model.Id + 1).ToString(), cancellationToken: cancellationToken))?.FirstOrDefault();
            if (messageList?.MessageType == Remote.Sdk.Models.MessageType.Text)
            {
                // The new model keeps this one's ownership flag and author name, and it is saved
                // before the list is changed.
                var newMessageModel = new MessageModel(messageList, Guid.Empty, Model.IncidentId) { IsMine = Model.IsMine, AuthorName = Model.AuthorName };
                await repository.InsertOrUpdateAsync(newMessageModel);
                MessageViewModel newMessageViewModel = new MessageViewModel(newMessageModel);
                // The swap runs on the main thread and puts the new view model at this view
                // model's own position.
                await deviceManager.InvokeOnMainThreadAsync(() =>
                {
                    var index = messageManager.Messages.IndexOf(this);
                    messageManager.Messages[index] = newMessageViewModel;
                });
            }
        }
    }
}
