namespace SelmeVex.TeleService.RequesterClient.Core.Conference
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Logger;
    using Microsoft.AspNetCore.SignalR.Client;
    using Plugin.Settings;
    using RequesterClient.Core.Service;
    using IHubClient = global::TeleService.Shared.Hubs.IHubClient;
    using ISignallingHub = global::TeleService.Shared.Hubs.ISignallingHub;
    using Manager;

    /// <summary>
    /// Handles the communication regarding the ISignalingHub hub instance
    /// </summary>
    public class HubClient : IHubClient, ISignallingHub, IDisposable
    {
        private readonly HubConnection connection;
        private readonly ILogger logger;
        private readonly IDeviceManager deviceManager;
        private readonly Action<string> personalNotificationReceived;

        /// <summary>
        /// Keyed by channel name, so only one subscription per channel exists. It is kept so the
        /// subscriptions can be replayed after a reconnect.
        /// </summary>
        private readonly ConcurrentDictionary<string, SignallingSubscribeArgs> activeSubscriptions =
            new ConcurrentDictionary<string, SignallingSubscribeArgs>();

        /// <summary>
        /// Local copy of the records sent to the server, so they can be sent again by Rebind after
        /// a reconnect.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> bindings =
            new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Default ctor for the ISignaling hub wrapper
        /// </summary>
        /// <param name="connection">The connection instance to be forwarded to the subscribed clients</param>
        /// <param name="deviceManager">The device manager instance to run the callbacks on the ui thread</param>
        /// <param name="logger">The logger instance to be forwarded to the subscribed clients</param>
        /// <param name="personalNotificationReceived">Callback to the notification client</param>
        public HubClient(HubConnection connection, IDeviceManager deviceManager, ILogger logger, Action<string> personalNotificationReceived = null)
        {
            this.connection = connection;
            this.deviceManager = deviceManager;
            this.logger = logger;
            this.personalNotificationReceived = personalNotificationReceived;

            // Handler names are the method names, so renaming one of these methods silently breaks
            // delivery from the hub.
            this.connection.On<string, string, IDictionary<string, string>>(nameof(this.OnRemoteClientSubscribed), this.OnRemoteClientSubscribed);
            this.connection.On<string, string, IDictionary<string, string>>(nameof(this.OnRemoteClientUnsubscribed), this.OnRemoteClientUnsubscribed);
            this.connection.On<string, string, string, string, IDictionary<string, string>>(nameof(this.OnNotificationReceived), this.OnNotificationReceived);
            this.connection.On<string>(nameof(this.OnPersonalNotificationReceived), this.OnPersonalNotificationReceived);

        }

        public async Task Subscribe(SignallingSubscribeArgs subscribeArgs)
        {
            await this.SubscribeInternal(subscribeArgs, false);
        }

        /// <summary>
        /// Not supported, as no callbacks can be registered through it. Use the overload taking
        /// <see cref="SignallingSubscribeArgs"/> instead
        /// </summary>
        /// <param name="channelName"></param>
        /// <returns></returns>
        public Task Subscribe(string channelName)
        {
            // Calling this always throws.
            throw new Exception("This method had to be implemented as an effort to maintain the strongly typed shared interfaces provided by the backend communication hub. Please use Subscribe with SignallingSubscribeArgs as this method cannot register any callbacks");
        }

        /// <summary>
        /// Un-registers the client to the channel
        /// </summary>
        /// <param name="channel">The specified channel</param>
        /// <returns></returns>
        public async Task Unsubscribe(string channel)
        {
            // Local state is removed even when the hub call below is skipped, so a later
            // Resubscribe will not bring the channel back.
            if (!this.activeSubscriptions.TryRemove(channel, out _))
            {
                this.logger.Warn($"NO Subscription found for {channel}. Cannot unsubscribe");
            }

            // While disconnected, no unsubscribe is sent; the server is expected to drop the
            // subscription together with the old connection.
            if (this.connection.State == HubConnectionState.Connected)
            {
                await this.connection.InvokeAsync("Unsubscribe", channel);
            }

            this.logger.Verbose($"Unsubscribed from channel: {channel}");
        }

        /// <summary>
        /// Invokes on the remote hub, notifying all the other clients subscribed to the provided <paramref name="channel"/>
        /// about this new <paramref name="data"/> with a specific <paramref name="tag"/>
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="data"></param>
        /// <param name="tag"></param>
        /// <returns></returns>
        public Task Publish(string channel, string data, string tag = "")
        {
            // SendAsync does not wait for the server, so a failure on the hub side is not reported
            // to the caller.
            return this.connection.SendAsync("Publish", channel, data, tag);
        }

        public Task PublishToUser(Guid userId, string payload)
        {
            return this.connection.SendAsync("PublishToUser", userId, payload);
        }

        /// <summary>
        /// Binds the given strings to the client, making it available for the server to tunnel messages based on them
        /// </summary>
        /// <param name="records"></param>
        /// <returns></returns>
        public Task Bind(Tuple<string, string>[] records)
        {
            foreach (var tuple in records)
            {
                // A duplicate key overwrites the earlier value, so the last record wins.
                this.bindings[tuple.Item1] = tuple.Item2;
            }
            return this.connection.InvokeAsync("Bind", records);
        }

        /// <summary>
        /// Unbinds the given strings from the client, making it unavailable for the server to tunnel messages based on them
        /// </summary>
        /// <param name="records"></param>
        /// <returns></returns>
        public Task Unbind(string[] records)
        {
            foreach (var s in records)
            {
                this.bindings.TryRemove(s, out _);
            }
            // Temporary fix for endcall not unbinding...
            return this.connection.State == HubConnectionState.Connected
                ? this.connection.InvokeAsync("Unbind", records)
                : Task.CompletedTask;
        }

        /// <summary>
        /// Bindings go first so the server already knows them when the Subscribe calls make it send
        /// notifications.
        /// </summary>
        public async Task ReBindAndSubscribe()
        {
            await this.Rebind();
            await this.Resubscribe();
        }

        public void Dispose()
        {
            this.bindings.Clear();
            this.activeSubscriptions.Clear();
            // Only the hub handlers are removed; the connection itself is not stopped, because
            // this class does not own it.
            this.connection.Remove(nameof(this.OnRemoteClientSubscribed));
            this.connection.Remove(nameof(this.OnRemoteClientUnsubscribed));
            this.connection.Remove(nameof(this.OnNotificationReceived));
            this.connection.Remove(nameof(this.OnPersonalNotificationReceived));
        }

        public Task OnPersonalNotificationReceived(string payload)
        {
            this.personalNotificationReceived?.Invoke(payload);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Callback that is called on any client subscribe to a channel this client is also subscribed.
        /// Invokes back on the subscribed client
        /// </summary>
        /// <param name="subscribedClientConnectionId"></param>
        /// <param name="channelName"></param>
        /// <param name="boundRecords"></param>
        /// <returns></returns>
        public Task OnRemoteClientSubscribed(string subscribedClientConnectionId, string channelName, IDictionary<string, string> boundRecords)
        {
            // Events for channels without a subscription, or without this callback, are dropped.
            if (!this.activeSubscriptions.TryGetValue(channelName, out var subscribeArgs) || subscribeArgs.OnClientSubscribe == null)
            {
                return Task.CompletedTask;
            }

            this.logger.Info($"Remote client subscribed for notification received for : {channelName} - {subscribedClientConnectionId}");

            // The callback runs on the UI thread while this handler returns at once, so the hub
            // never waits for the UI.
            this.deviceManager.InvokeOnMainThread(() =>
            {
                subscribeArgs.OnClientSubscribe(new SignallingPeer(this.connection.ConnectionId, subscribedClientConnectionId, boundRecords));
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Callback that is called on any client unsubscribe from a channel this client is also subscribed.
        /// Invokes back on the subscribed client
        /// </summary>
        /// <param name="unsubscribedClientConnectionId"></param>
        /// <param name="channelName"></param>
        /// <param name="boundRecords"></param>
        /// <returns></returns>
        public Task OnRemoteClientUnsubscribed(string unsubscribedClientConnectionId, string channelName, IDictionary<string, string> boundRecords)
        {
            if (!this.activeSubscriptions.TryGetValue(channelName, out var subscribeArgs) || subscribeArgs.OnClientUnsubscribe == null)
            {
                return Task.CompletedTask;
            }

            this.logger.Info($"Remote client unsubscribed for notification received for : {channelName} - {unsubscribedClientConnectionId}");

            this.deviceManager.InvokeOnMainThread(() =>
            {
                subscribeArgs.OnClientUnsubscribe(new SignallingPeer(this.connection.ConnectionId, unsubscribedClientConnectionId, boundRecords));
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Callback invoked by the remote registry to notify a payload has been published to the channel this client is
        /// subscribed and the client has defined an action to be called on this new payload
        /// </summary>
        /// <param name="senderClientId">The client that published the payload</param>
        /// <param name="channelName">The channel name that was used to publish this payload</param>
        /// <param name="payload">The payload</param>
        /// <param name="tag"></param>
        /// <param name="boundRecords"></param>
        /// <returns></returns>
        public Task OnNotificationReceived(string senderClientId, string channelName, string payload, string tag, IDictionary<string, string> boundRecords)
        {
            if (!this.activeSubscriptions.TryGetValue(channelName, out var subscribeArgs) || subscribeArgs == null)
            {
                return Task.CompletedTask;
            }

            //If sender is current and ReceiveOwnMessages is turned off
            if (!subscribeArgs.ReceiveOwnMessages && senderClientId == this.connection.ConnectionId)
            {
                return Task.CompletedTask;
            }

            this.logger.Info($"Channel notification received for : {channelName} - {payload}");

            this.deviceManager.InvokeOnMainThread(() =>
            {
                subscribeArgs.OnMessageReceived(new SignallingMessage(new SignallingPeer(this.connection.ConnectionId, senderClientId, boundRecords), tag, payload));
            });
            return Task.CompletedTask;
        }

        private async Task SubscribeInternal(SignallingSubscribeArgs subscribeArgs, bool isResubscribe)
        {
            // A second Subscribe for the same channel is ignored and keeps the first callbacks. A
            // resubscribe skips this check so the hub call is repeated after a reconnect.
            if (!isResubscribe && this.activeSubscriptions.ContainsKey(subscribeArgs.ChannelName))
            {
                return;
            }

            // The entry is stored before the hub call, so it stays even when InvokeAsync throws
            // and the next Resubscribe will try it again.
            this.activeSubscriptions[subscribeArgs.ChannelName] = subscribeArgs;
            await this.connection.InvokeAsync("Subscribe", subscribeArgs.ChannelName);

            this.logger.Verbose($"Subscribed to channel: {subscribeArgs.ChannelName}. IsResubscribe: {isResubscribe}");
        }

        private async Task Rebind()
        {
            await this.Bind(this.bindings.Select(kv => Tuple.Create(kv.Key, kv.Value)).ToArray());
        }

        private async Task Resubscribe()
        {
            // The values are enumerated from a live ConcurrentDictionary, so changes made during
            // this loop may or may not be seen.
            foreach (var subscribedChannel in this.activeSubscriptions.Values)
            {
                await this.SubscribeInternal(subscribedChannel, true);
            }
        }
    }
}
