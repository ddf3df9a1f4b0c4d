using System;
using System.Threading.Tasks;

namespace TeleService.Shared.Hubs
{
    /// <summary>
    /// Records bound to a connection are passed to other subscribers as boundRecords in the
    /// IHubClient callbacks.
    /// </summary>
    public interface ISignallingHub
    {
        /// <summary>
        /// Bind a record (Key-Value format) with this connect.
        /// </summary>
        /// <param name="records">Records to bind. Array of key-value tuples.</param>
        /// <returns></returns>
        Task Bind(Tuple<string, string>[] records);

        /// <summary>
        /// Unbind records with this connect.
        /// </summary>
        /// <param name="keys">Record keys to be unbound.</param>
        /// <returns></returns>
        Task Unbind(string[] keys);

        /// <summary>
        /// Subscribe to a channel.
        /// </summary>
        /// <param name="channelName">Channel name.</param>
        /// <returns></returns>
        Task Subscribe(string channelName);

        /// <summary>
        /// Unsubscribe to a channel.
        /// </summary>
        /// <param name="channelName">Channel name.</param>
        /// <returns></returns>
        Task Unsubscribe(string channelName);

        /// <summary>
        /// Publish a payload (with tag) to a channel.
        /// </summary>
        /// <param name="channelName">Channel name.</param>
        /// <param name="payload">Message payload.</param>
        /// <param name="tag">Message tag.</param>
        /// <returns></returns>
        Task Publish(string channelName, string payload, string tag);

        /// <summary>
        /// Publish a payload to a single User.
        /// </summary>
        /// <param name="userId">The user ID.</param>
        /// <param name="payload">Message payload.</param>
        /// <returns></returns>
        Task PublishToUser(Guid userId, string payload);
    }
}
