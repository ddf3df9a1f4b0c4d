using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TeleService.Shared.Hubs
{
    /// <summary>
    /// These are server-to-client callbacks, matched to the ISignallingHub operations.
    /// </summary>
    public interface IHubClient
    {
        /// <summary>
        /// Push personal notification to individual device using FCM/APNS
        /// </summary>
        /// <param name="payload">The JSON payload which will be pushed directly to device.</param>
        /// <returns></returns>
        Task OnPersonalNotificationReceived(string payload);

        /// <summary>
        /// Handle for remote client subscribed to specific channel using appGuid as identifier.
        /// </summary>
        /// <param name="subscribedClientConnectionId">The SignalR client connection ID.</param>
        /// <param name="channelName">The channel name.</param>
        /// <param name="boundRecords">Bound records on the subscribed client.</param>
        /// <returns></returns>
        Task OnRemoteClientSubscribed(string subscribedClientConnectionId, string channelName, IDictionary<String, String> boundRecords);

        /// <summary>
        /// Handle for remote client unsubscribed to specific channel using appGuid as identifier.
        /// </summary>
        /// <param name="unsubscribedClientConnectionId">The SignalR client connection ID.</param>
        /// <param name="channelName">The channel name.</param>
        /// <param name="boundRecords">Bound records on the subscribed client.</param>
        /// <returns></returns>
        Task OnRemoteClientUnsubscribed(string unsubscribedClientConnectionId, string channelName, IDictionary<string, string> boundRecords);

        /// <summary>
        /// Handle notification payload received from a specific channel.
        /// </summary>
        /// <param name="senderClientConnectionId">The SignalR client connection ID of sender.</param>
        /// <param name="channelName">The channel name.</param>
        /// <param name="payload">The notification payload.</param>
        /// <param name="tag">The notification tag.</param>
        /// <param name="boundRecords">Bound records on the sender.</param>
        /// <returns></returns>
        Task OnNotificationReceived(string senderClientConnectionId, string channelName, string payload, string tag, IDictionary<String, String> boundRecords);

    }
}
