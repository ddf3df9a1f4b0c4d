/*
 * Keeps the chat messages of the incident selected in the incident manager: a local cache read
 * from the repository, pages fetched from the API service, and sending of text and file messages.
 * Initialize must run with a non-empty user id before the load methods, because it resets the
 * cache and sets the id put into every model built from service data. Loaded pages are returned to
 * the caller and not stored; besides the load in Initialize, only SendMessage adds to
 * CachedMessages and the repository. Two cancellation sources let a newer page or new-message
 * request make an older one discard its result. Returned pages and sent messages get author names
 * from the participants first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Remote.Sdk.Models;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Messages;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Repository;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SkiaSharp;
using Incident = SelmeVex.TeleService.RequesterClient.Core.Model.Incident.Incident;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    public class MessageManager : IMessageManager
    {
        private readonly IRepository repository;
        private readonly IApiService apiService;
        private readonly IDeviceManager deviceManager;
        private readonly ILogger logger;
        private readonly IIncidentManager incidentManager;
        private readonly IDataManager dataManager;
        /// <summary>
        /// Marks the LoadNextMessagesPage call in flight; a newer call cancels it, so the older one
        /// returns null after its request.
        /// </summary>
        private CancellationTokenSource messagesCts;
        /// <summary>
        /// Same role for LoadNewMessages.
        /// </summary>
        private CancellationTokenSource newMessagesCts;
        /// <summary>
        /// Set by Initialize and passed into every MessageModel built from service data.
        /// </summary>
        private Guid userId;

        public MessageManager(
            IApiService apiService,
            IRepository repository,
            IDeviceManager deviceManager,
            ILogger logger,
            IDataManager dataManager,
            IIncidentManager incidentManager)
        {
            this.dataManager = dataManager;
            this.apiService = apiService;
            this.repository = repository;
            this.deviceManager = deviceManager;
            this.logger = logger.Tag(nameof(MessageManager));
            this.incidentManager = incidentManager;

            // Desktop pages hold 60 messages, other devices keep the default 25.
            PageSize = this.deviceManager.IsDesktop ? 60 : PageSize;
            this.Messages = new MessagesCollection(this.deviceManager);
        }

        public bool CanLoadMore { get; private set; } = true;

        public MessagesCollection Messages { get; }

        public List<MessageModel> CachedMessages { get; private set; } = new List<MessageModel>();

        public IReadOnlyDictionary<Guid, File> CachedFiles => cachedFiles;

        internal int PageSize { get; set; } = 25;

        /// <summary>
        /// File records keyed by file Id; LoadCachedFilesFromCachedMessageData and Clean replace
        /// the whole dictionary, and a file send adds one entry.
        /// </summary>
        private Dictionary<Guid, File> cachedFiles = new Dictionary<Guid, File>();

        /// <summary>
        /// Read anew on each access, so the selected incident can change or become null across an
        /// await; the load methods check it again after their request.
        /// </summary>
        private Incident Incident => this.incidentManager.SelectedIncident;

        public async Task Initialize(Guid userId)
        {
            if (userId == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(userId));
            }

            if (this.incidentManager.SelectedIncident == null)
            {
                return;
            }

            // Cancels any page or new-message request still running, so its result is thrown away
            // rather than mixed into the new state.
            this.CleanupCts(messagesCts, newMessagesCts);

            this.userId = userId;

            Messages.Clear();

            CachedMessages = new List<MessageModel>();

            var cachedMessageData = await repository.GetAllDataAsync<MessageModel>(msg => msg.IncidentId == Incident.Id);

            await LoadCachedFilesFromCachedMessageData(cachedMessageData);

            var sortedMessages = cachedMessageData.ToList();
            // Newest first by Id: for Ids 5 and 9 the comparer gives 9 - 5 = 4, so 5 sorts after
            // 9. SendMessage keeps this order by inserting at index 0.
            sortedMessages.Sort((x, y) => Convert.ToInt32(y.Id - x.Id));
            this.CachedMessages = sortedMessages;
        }

        public void Clean()
        {
            Messages.Clear();

            this.CachedMessages = new List<MessageModel>();

            this.cachedFiles = new Dictionary<Guid, File>();

            // Lets the next LoadNextMessagesPage ask the service again.
            this.CanLoadMore = true;

            this.CleanupCts(messagesCts, newMessagesCts);
        }

        public async Task Refresh()
        {
            // Rebuilds cachedFiles before the file view models below are initialized again, one
            // after another.
            await LoadCachedFilesFromCachedMessageData(CachedMessages);

            foreach (var msg in Messages)
            {
                if (msg is MessageFileViewModel fileViewModel)
                {
                    await fileViewModel.Initialize();
                }
            }
        }

        public async Task<IList<MessageModel>> LoadNewMessages(CancellationToken cancellationToken = default(CancellationToken))
        {
            if (Incident == null)
            {
                return null;
            }

            this.CleanupCts(this.newMessagesCts);

            // The new source is not linked to the caller's token; it only lets a later call, whose
            // CleanupCts cancels it, make this call drop its result.
            var cts = new CancellationTokenSource();
            this.newMessagesCts = cts;

            // Page 1 with no starting Id asks for the newest PageSize messages.
            var incomingMessages = await apiService.GetIncidentMessages(Incident.Id, 1, PageSize, null, cancellationToken);

            if (cts.IsCancellationRequested
                || Incident == null)
            {
                return null;
            }

            cts.Dispose();
            // Clears the field only if no later call has replaced it, so a newer call's source
            // stays reachable for cancelling.
            if (newMessagesCts == cts)
            {
                newMessagesCts = null;
            }

            // Messages already in CachedMessages are dropped by Id, and the rest are not added to
            // the cache here. A null reply yields null, which SetMessagesAuthorName ignores.
            var notCachedMessages = incomingMessages?.Where(msg => CachedMessages.All(cmsg => cmsg.Id != msg.Id))
                .Select(msg => new MessageModel(msg, this.userId, Incident.Id)).ToList();

            await SetMessagesAuthorName(notCachedMessages);

            return notCachedMessages;
        }

        public async Task<IList<MessageModel>> LoadNextMessagesPage(CancellationToken cancellationToken = default(CancellationToken))
        {
            if (CanLoadMore && Incident != null)
            {
                this.CleanupCts(this.messagesCts);
                var pageCts = new CancellationTokenSource();
                this.messagesCts = pageCts;

                // The lowest cached Id, as text, is the starting point; with an empty cache fromId
                // is null and the service gets none.
                var fromId = CachedMessages?.OrderBy(msg => msg.Id).FirstOrDefault()?.Id.ToString();

                var incomingMessages = await apiService.GetIncidentMessages(Incident.Id,
                    1, PageSize, !string.IsNullOrWhiteSpace(fromId) ? fromId : null, cancellationToken);

                // A full page means more may follow: with PageSize 25, a reply of 25 keeps
                // CanLoadMore true, while 12 or a null reply sets it false. It is set before the
                // superseded check, so a discarded reply still changes it.
                CanLoadMore = incomingMessages?.Count() == PageSize;

                if (pageCts.IsCancellationRequested
                    || Incident == null)
                {
                    return null;
                }

                pageCts.Dispose();
                if (this.messagesCts == pageCts)
                {
                    this.messagesCts = null;
                }

                var messages = incomingMessages?.Select(msg => new MessageModel(msg, this.userId, Incident.Id))?.ToList();

                await SetMessagesAuthorName(messages);

                return messages;
            }

            return null;
        }

        public async Task<IList<MessageModel>> LoadNextPageFromCache()
        {
            // Newest first by creation time, the order pages are cut from.
            var messages = this.CachedMessages.OrderByDescending(x => x.CreateDateTime).ToList();

            List<MessageModel> nextMessagesPage;

            if (!Messages.Any())
            {
                nextMessagesPage = messages.Take(PageSize).ToList();
            }
            else
            {
                // The first non-header entry in Messages is the anchor; the page is the PageSize
                // cached messages after it in this order.
                var lastMessage = Messages.FirstOrDefault(msg => !(msg is MessageHeaderViewModel))?.Model;

                // An anchor missing from the cache, or no anchor at all, gives -1, so Skip(0)
                // returns the first page again.
                var messageIndex = messages.IndexOf(lastMessage);

                // An anchor at the end means the cache is used up, signalled by null; an empty
                // cache with empty Messages instead yields an empty list.
                if (messageIndex == messages.Count - 1)
                {
                    return null;
                }

                // With 30 cached and the anchor at 24, Skip(25).Take(25) gives 5 messages.
                nextMessagesPage = messages.Skip(messageIndex + 1).Take(PageSize).ToList();
            }

            await SetMessagesAuthorName(nextMessagesPage);

            return nextMessagesPage;
        }

        /// <summary>
        /// Sends the message and saves it in Repository if successfull.
        /// </summary>
        public async Task<bool> SendMessage<TMessageModel>(TMessageModel message, CancellationToken cancellationToken = default(CancellationToken)) where TMessageModel: MessageModel, new()
        {
            // A null message or empty content is rejected before any request; the file overload
            // relies on this when the upload returns no Id.
            if (string.IsNullOrEmpty(((MessageModel)message)?.Content))
            {
                return false;
            }

            var parameters = new IncidentMessageParameters
            {
                Type = ((MessageModel)message).Type,
                Content = ((MessageModel)message).Content
            };

            var apiMessage = await apiService.SendIncidentMessage(((MessageModel)message).IncidentId, parameters, cancellationToken);

            // If message send successfully - save it.
            if (apiMessage.Id.HasValue)
            {
                ((MessageModel)message).Id = apiMessage.Id.Value;
            }

            // A reply without file metadata keeps the metadata the local entity had.
            apiMessage.FileMetadata = apiMessage.FileMetadata ?? ((MessageModel)message).Entity.FileMetadata;

            ((MessageModel)message).Entity = apiMessage;

            // Stored even when the reply carried no Id, in which case the model keeps its own Id.
            await repository.InsertOrUpdateAsync(message);

            // The front of the list matches the newest-first order from Initialize.
            CachedMessages.Insert(0, (MessageModel)message);

            await SetMessagesAuthorName(new [] { message });

            // Subscribers of the MVVM Light default messenger receive the sent message as
            // UpdatedIncidentLastMessage.
            Messenger.Default.Send(new UpdatedIncidentLastMessage((MessageModel)message));

            return true;
        }

        public async Task<bool> SendMessage(MessageModel message, File file, Action<long> bytesSent, CancellationToken cancellationToken = new CancellationToken())
        {
            // The file is uploaded first, with bytesSent handed to the upload; the message content
            // then becomes the returned file Id as text, which
            // LoadCachedFilesFromCachedMessageData later parses back to find the file.
            var fileMetadata = await this.apiService.UploadFileAsync(file, bytesSent, cancellationToken);

            message.Content = fileMetadata.Id.HasValue ? fileMetadata.Id.Value.ToString() : null;
            message.Thumbnail = fileMetadata.ThumbnailId;

            // Without an Id the content is null, so the send below returns false and the file,
            // holding Guid.Empty, is not stored.
            file.Id = fileMetadata.Id ?? Guid.Empty;

            if (!await this.SendMessage(message, cancellationToken))
            {
                return false;
            }

            // The file is stored and cached only after the message send succeeds.
            await this.repository.InsertOrUpdateAsync(file);
            this.cachedFiles[file.Id] = file;

            return true;
        }

        private void CleanupCts(params CancellationTokenSource[] tokens)
        {
            try
            {
                // Cancels and then disposes each source, skipping null ones.
                foreach (var token in tokens)
                {
                    token?.Cancel();
                    token?.Dispose();
                }
            }
            catch (ObjectDisposedException)
            {
                // Cancel on a source that was already disposed throws ObjectDisposedException; it
                // is swallowed here, and any later sources in the same call are left untouched.
                return;
            }
            finally
            {
                for (var i = 0; i < tokens.Length; i++)
                {
                    tokens[i] = null;
                }
            }
        }

        private async Task SetMessagesAuthorName(ICollection<MessageModel> models)
        {
            // A page the service answered without a list has no names to set.
            if (models == null)
            {
                return;
            }

            // ToDictionary throws on duplicate participant Ids; a null participant list counts as
            // empty.
            var participants = this.incidentManager.IncidentParticipants
                ?.ToDictionary(p => p.Id, p => p) ?? new Dictionary<Guid, ProfileModel>();
            var notLoadedParticipants = new HashSet<Guid>();

            foreach (var model in models)
            {
                // Messages without an author get no name here; if their name is still empty they
                // reach the fallback loop below.
                if (model.Author == Guid.Empty)
                {
                    continue;
                }

                if (model.IsMine)
                {
                    model.AuthorName = AppResources.ChatOwnMessageAuthorName;
                }
                else if (participants.ContainsKey(model.Author))
                {
                    model.AuthorName = participants[model.Author].Name;
                }
                else
                {
                    // The set holds each unknown author once, so the lookup below asks for each Id
                    // only once.
                    notLoadedParticipants.Add(model.Author);
                }
            }

            try
            {
                // The lookup runs even when every name was found locally. Any failure, duplicate
                // Ids included, is logged and leaves the remaining names empty.
                var loadedParticipants = (await dataManager.GetParticipants(notLoadedParticipants, false, default(CancellationToken)))
                    .ToDictionary(p => p.Id);

                foreach (var model in models.Where(m => string.IsNullOrEmpty(m.AuthorName)))
                {
                    // Authors the lookup did not return get the UnknownUser text.
                    model.AuthorName = loadedParticipants.ContainsKey(model.Author) ? loadedParticipants[model.Author].Name : AppResources.UnknownUser;
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to load user profiles for setting AuthorName", e);
            }
        }

        private async Task LoadCachedFilesFromCachedMessageData(IList<MessageModel> cachedMessageData)
        {
            // Guid.Parse throws FormatException if a file message's content is not a GUID. The
            // query is not materialized, so it is evaluated where the repository applies the
            // predicate below.
            var cachedFileIds = cachedMessageData
                .Where(msg => msg.Type == MessageType.File)
                .Select(msg => Guid.Parse(msg.Content));

            var cachedFiles = await this.repository.GetAllDataAsync<File>(file => cachedFileIds.Contains(file.Id));

            // Replaces the whole dictionary, dropping files not referenced by the given messages;
            // duplicate file Ids would make ToDictionary throw.
            this.cachedFiles = cachedFiles.ToDictionary(f => f.Id, f => f);
        }
    }
}
