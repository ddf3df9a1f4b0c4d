using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    /// <summary>
    /// Loads, pages, caches and sends chat messages for one user.
    /// </summary>
    public interface IMessageManager
    {
        /// <summary>
        /// Indicates whether new messages can be loaded for loaded user
        /// </summary>
        bool CanLoadMore { get; }

        /// <summary>
        /// The collection of messages that are loaded
        /// </summary>
        MessagesCollection Messages { get; }

        /// <summary>
        /// The current list of <see cref="MessageModel"/> currently cached in memory. Use <see cref="Messages"/> if possible.
        /// </summary>
        List<MessageModel> CachedMessages { get; }

        /// <summary>
        /// The current list of <see cref="File"/> currently cached in memory. Use <see cref="Messages"/> if possible.
        /// </summary>
        IReadOnlyDictionary<Guid, File> CachedFiles { get; }

        /// <summary>
        /// Initializes the message manager and loads the last cached messages.
        /// </summary>
        Task Initialize(Guid userId);

        /// <summary>
        /// Loads new messages from the server. Only use if your state is not <see cref="IConnectionState.Connected"/> for socket or <see cref="IConnectionState.Subscribed"/> for core
        /// </summary>
        Task<IList<MessageModel>> LoadNewMessages(CancellationToken cancellationToken = default);

        /// <summary>
        /// Loads the next page of messages.
        /// </summary>
        Task<IList<MessageModel>> LoadNextMessagesPage(CancellationToken cancellationToken = default);

        /// <summary>
        /// Loads the next page of messages in memory from the last loaded page.
        /// </summary>
        Task<IList<MessageModel>> LoadNextPageFromCache();

        /// <summary>
        /// Sends a message.
        /// </summary>
        Task<bool> SendMessage<TMessageModel>(TMessageModel message, CancellationToken cancellationToken = default) where TMessageModel : MessageModel, new();

        /// <summary>
        /// Sends a message with a file.
        /// The file must already be stored in the database
        /// </summary>
        Task<bool> SendMessage(MessageModel message, File file, Action<long> bytesSent, CancellationToken cancellationToken = default);

        /// <summary>
        /// Cleans the cache.
        /// </summary>
        void Clean();

        /// <summary>
        /// Called by the App. Will cause messages to be reloaded if the currently loaded page is not up to date.
        /// </summary>
        Task Refresh();
    }
}
