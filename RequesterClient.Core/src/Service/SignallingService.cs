/*
 * Maintains a single SignalR hub connection to the business service's /communication endpoint. It
 * exposes hub calls for user status, call setup, ICE servers and channel messaging. The Connection
 * property builds the connection lazily and needs a tenant id; Disconnect stops it and clears both
 * the connection and its HubClient. Connect and Disconnect are serialized through a static
 * semaphore shared by all instances. The hub call methods only check that a connection exists, so
 * Connect must run before any of them. State changes on connect, stop, close, reconnecting and
 * reconnected are reported through ConnectionChanged.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Conference;
using TeleService.Shared.ApiModel.Ice;
using TeleService.Shared.Hubs;
using TeleService.Shared.Hubs.Models;
using TeleService.Shared.Types;

namespace SelmeVex.TeleService.RequesterClient.Core.Service
{
    public class SignallingService : ISignalling, ICallHub, IUserStatusHub
    {
        /// <summary>
        /// Milliseconds that Connect and Disconnect wait for the semaphore: 30000 ms is 30 seconds.
        /// </summary>
        private const int SemaphoreTimeout = 30000;

        private readonly ILogger logger;
        private readonly IHttpManager httpManager;
        private readonly IDeviceManager deviceManager;

        /// <summary>
        /// Null until the Connection property builds it, and null again after a successful
        /// Disconnect. The hub call methods read this field directly, so they never build a
        /// connection themselves.
        /// </summary>
        private HubConnection connection;
        /// <summary>
        /// Created together with the connection, and disposed and cleared with it in Disconnect.
        /// Subscribing, publishing and binding go through it.
        /// </summary>
        private HubClient hubClient;

        /// <summary>
        /// Resolved from SimpleIoc on first use in ConfigureConnection, not at construction.
        /// </summary>
        private readonly Lazy<IAccountManager> lazyAccountManager =
            new Lazy<IAccountManager>(() => SimpleIoc.Default.GetInstance<IAccountManager>());

        private string HubName => ApiConfigurationManager.BusinessServiceUrl + "/communication";

        private HubConnection Connection
        {
            get
            {
                // Builds the connection on first access only. Later reads return the same instance
                // until Disconnect clears the field.
                if (connection is null)
                {
                    // The tenant id is needed for the rfremote-tid header, so building fails early
                    // with NullReferenceException instead of connecting without it.
                    if (httpManager.TenantId is null)
                    {
                        logger.Error("Unable to establish signalling connection without tenantId, ensure that token has been refreshed first");
                        throw new NullReferenceException(nameof(httpManager.TenantId));
                    }

                    connection = new HubConnectionBuilder()
                        .AddNewtonsoftJsonProtocol(options =>
                        {
                            // Payloads are serialized with Newtonsoft.Json using a
                            // DefaultContractResolver, which keeps member names as declared
                            // instead of applying a naming policy.
                            options.PayloadSerializerSettings = new JsonSerializerSettings
                            {
                                ContractResolver = new DefaultContractResolver()
                            };
                        })
                        .WithUrl(HubName, ConfigureConnection)
                        .WithAutomaticReconnect()
                        .Build();
                    // Handlers are attached once per built connection and detached in Disconnect
                    // before the field is cleared.
                    connection.Closed += ConnectionClosed;
                    connection.Reconnecting += Reconnecting;
                    connection.Reconnected += Reconnected;
                    hubClient = new HubClient(connection, deviceManager, logger, OnPersonalNotificationReceived);
                }
                return connection;
            }
        }

        public SignallingService(ILogger logger, IHttpManager httpManager, IDeviceManager deviceManager)
        {
            this.logger = logger.Tag("SignalR");
            this.httpManager = httpManager;
            this.deviceManager = deviceManager;
        }

        /// <summary>
        /// Null when no connection exists.
        /// </summary>
        public string Id => connection?.ConnectionId;

        /// <summary>
        /// Counts Connecting as connected, so Connect does not start a second attempt. Reconnecting
        /// and Disconnected count as not connected.
        /// </summary>
        public bool IsConnected => connection != null &&
           (connection.State == HubConnectionState.Connected ||
            connection.State == HubConnectionState.Connecting);

        public ConnectionState ConnectionState
        {
            get
            {
                // Reads through the Connection property. With no connection, this builds one, and
                // it throws when no tenant id is set. Reconnecting is reported as Connecting.
                switch (Connection.State)
                {
                    case HubConnectionState.Connecting:
                    case HubConnectionState.Reconnecting:
                        return ConnectionState.Connecting;
                    case HubConnectionState.Connected:
                        return ConnectionState.Connected;
                    case HubConnectionState.Disconnected:
                        return ConnectionState.Disconnected;
                    default:
                        return ConnectionState.Undefined;
                }
            }
        }

        /// <summary>
        /// Null when no tenant id is set.
        /// </summary>
        public string TenantIdChannelPrefix => httpManager.TenantId?.ToString();

        /// <summary>
        /// The hub connection's state, as the debug page shows it; without a connection it is
        /// Disconnected (no connection is built for this).
        /// </summary>
        public override string ToString() => (connection?.State ?? HubConnectionState.Disconnected).ToString();

        public event EventHandler<ConnectionState> ConnectionChanged;

        // every access to the connection object has to be synchronized via this flag
        // as the Connection property is not thread safe and could delete the connection object while we operate on it
        private static readonly SemaphoreSlim SemaphoreSlim = new SemaphoreSlim(1, 1);

        public async Task Connect()
        {
            // A timed-out wait only throws when not connected. If already connected, it returns
            // without touching the semaphore.
            var acquired = await SemaphoreSlim.WaitAsync(SemaphoreTimeout);
            if (!acquired && !IsConnected)
            {
                throw new SignalException(default, "Timeout_Connect");
            }
            if (!acquired)
            {
                return;
            }

            try
            {
                // Checked again after acquiring the semaphore, because another caller may have
                // connected while this one waited.
                if (IsConnected)
                {
                    return;
                }

                // Building the connection here can throw for a missing tenant id. That exception
                // is logged and rethrown the same way as a start failure.
                await Connection.StartAsync();

                // ConnectionChanged fires only after a successful start.
                ConnectionChanged?.Invoke(this, ConnectionState);
            }
            catch (Exception e)
            {
                logger.Debug("Unable to connect signalling", e);

                throw;

            }
            finally
            {
                // Also runs after the early return above, so a skipped connect still releases the
                // semaphore.
                SemaphoreSlim.Release();
            }
        }

        public async Task Disconnect()
        {
            // With no connection there is nothing to stop, and the semaphore is not taken.
            if (connection is null)
            {
                return;
            }

            // A timed-out wait only throws while connected. Otherwise it returns without touching
            // the gate.
            var acquired = await SemaphoreSlim.WaitAsync(SemaphoreTimeout);
            if (!acquired && IsConnected)
            {
                throw new SignalException(default, "Timeout_Disconnect");
            }
            if (!acquired)
            {
                return;
            }

            try
            {
                await Connection.StopAsync();

                // The event is raised before the field is cleared. Reading ConnectionState after
                // that would go through the Connection property and build a new connection.
                ConnectionChanged?.Invoke(this, ConnectionState);
                hubClient.Dispose();
                hubClient = null;

                // If StopAsync throws, these steps are skipped and the connection and HubClient
                // stay in place.
                connection.Closed -= ConnectionClosed;
                connection.Reconnecting -= Reconnecting;
                connection.Reconnected -= Reconnected;
                connection = null;
            }
            catch (Exception e)
            {
                logger.Debug("Unable to disconnect signalling", e);

                throw;
            }
            finally
            {
                SemaphoreSlim.Release();
            }
        }

        /// <summary>
        /// The hub methods below do not take the semaphore. They only throw SignalException when no
        /// connection has been built, and otherwise call the hub as it is.
        /// </summary>
        public async Task UpdateClientAwayStatus(bool isAway)
        {
            ThrowIfNullConnection();
            await connection.InvokeAsync("UpdateClientAwayStatus", isAway);
        }

        public async Task<UserStatus> GetClientStatus()
        {
            ThrowIfNullConnection();
            var status = await connection.InvokeAsync<UserStatus>("GetClientStatus");
            return status;
        }


        public async Task UpdateUserManualAwayStatus(bool isAway)
        {
            ThrowIfNullConnection();
            await connection.InvokeAsync("UpdateUserManualAwayStatus", isAway);
        }

        public async Task Subscribe(SignallingSubscribeArgs subscribeArgs)
        {
            ThrowIfNullConnection();
            await hubClient.Subscribe(subscribeArgs);
        }

        public Task HandoverCallModerator(string callChannel, Guid newModeratorId)
        {
            ThrowIfNullConnection();
            return connection.InvokeAsync("HandoverCallModerator", callChannel, newModeratorId);
        }

        public Task<bool> IsCallOngoing(string callChannel)
        {
            ThrowIfNullConnection();
            return connection.InvokeAsync<bool>("IsCallOngoing", callChannel);
        }

        public Task<bool> CanAcceptCall(string callChannel)
        {
            ThrowIfNullConnection();
            return connection.InvokeAsync<bool>("CanAcceptCall", callChannel);
        }

        public Task<StartCallResult> StartCall(string callChannel)
        {
            ThrowIfNullConnection();
            return connection.InvokeAsync<StartCallResult>("StartCall", callChannel);
        }

        public Task<bool> DeclineCall(string callChannel)
        {
            ThrowIfNullConnection();
            return connection.InvokeAsync<bool>("DeclineCall", callChannel);
        }

        public Task<IceServers> GetIceServers(string parameter = null)
        {
            ThrowIfNullConnection();
            return connection.InvokeAsync<IceServers>("GetIceServers", parameter);
        }

        /// <summary>
        /// Adapts a plain string callback: the Content of each received message is passed on. A
        /// null callback means received messages are ignored.
        /// </summary>
        public Task Subscribe(string channel, Action<string> onReceived, bool receiveOwnData = false)
        {
            ThrowIfNullConnection();
            var subscribeArgs = new SignallingSubscribeArgs
            {
                ChannelName = channel,
                OnMessageReceived = message => onReceived?.Invoke(message.Content),
                ReceiveOwnMessages = receiveOwnData
            };
            return Subscribe(subscribeArgs);
        }

        public Task Unsubscribe(string channel)
        {
            ThrowIfNullConnection();
            return hubClient.Unsubscribe(channel);
        }

        public Task Publish(string channel, string data, string tag = "")
        {
            ThrowIfNullConnection();
            return hubClient.Publish(channel, data, tag);
        }

        public Task Publish(string channel, RemoteNotification notification)
        {
            ThrowIfNullConnection();
            // The notification is serialized with ToJsonDataPayload and published with an empty
            // tag.
            return Publish(channel, notification.ToJsonDataPayload(), "");
        }

        public Task PublishToUser(Guid userId, RemoteNotification notification)
        {
            ThrowIfNullConnection();
            return hubClient.PublishToUser(userId, notification.ToJsonDataPayload());
        }

        public Task Bind(Tuple<string, string>[] records)
        {
            ThrowIfNullConnection();
            return hubClient.Bind(records);
        }

        public Task Unbind(string[] records)
        {
            ThrowIfNullConnection();
            return hubClient.Unbind(records);
        }

        /// <summary>
        /// Checks the field, not the Connection property, so it never builds a connection.
        /// </summary>
        private void ThrowIfNullConnection()
        {
            if (connection is null)
                throw new SignalException(default, "Need to call connect before");
        }

        private void ConfigureConnection(HttpConnectionOptions options)
        {
            // The token is fetched through this delegate whenever the client asks for it, rather
            // than captured once at build time.
            options.AccessTokenProvider = () => httpManager.GetActiveToken(false);
            // The handler SignalR passes in is ignored, and the one from httpManager is used
            // instead.
            options.HttpMessageHandlerFactory = handler => httpManager.CreateSecureProxyHttpMessageHandler();
            options.Proxy = WebRequest.DefaultWebProxy;

            AddTenantIdHeader(options);
            // The user id is the account manager's cached value at the moment the connection
            // options are configured.
            AddToHeader(options, "userId", lazyAccountManager.Value.CachedUserId.ToString());
        }

        private void AddToHeader(HttpConnectionOptions options, string key, string value)
        {
            // Adding a key that already exists to a dictionary throws, so any existing entry is
            // removed first and the latest value wins.
            if (options.Headers.ContainsKey(key))
            {
                options.Headers.Remove(key);
            }

            options.Headers.Add(key, value);
        }

        private void AddTenantIdHeader(HttpConnectionOptions options)
        {
            AddToHeader(options, "rfremote-tid", httpManager.TenantId.ToString());
        }

        /// <summary>
        /// Raised for a clean close as well, with a null exception. Only a close with an error is
        /// logged.
        /// </summary>
        private Task ConnectionClosed(Exception e = null)
        {
            if (e != null)
            {
                logger.Error($"Disconnecting from Connection {Connection}", e);
            }

            ConnectionChanged?.Invoke(this, ConnectionState);

            return Task.CompletedTask;
        }

        private async Task Reconnected(string newConnectionId)
        {
            // Rebinds and resubscribes through HubClient before reporting the new state. If that
            // throws, ConnectionChanged is not raised.
            await hubClient.ReBindAndSubscribe();
            ConnectionChanged?.Invoke(this, ConnectionState);
        }

        private Task Reconnecting(Exception e)
        {
            ConnectionChanged?.Invoke(this, ConnectionState);

            return Task.CompletedTask;
        }

        // Invoked when the user receives a personal notification
        private void OnPersonalNotificationReceived(string payload)
        {
            logger.Info("Personal notification received: " + payload);
            // The notification manager is resolved from SimpleIoc on every notification and
            // receives the raw payload.
            SimpleIoc.Default.GetInstance<INotificationManager>().ProcessSignallingNotification(payload);
        }
    }
}
