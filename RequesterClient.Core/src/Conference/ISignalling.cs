/*
 * Contract for the signalling connection. It connects and disconnects and reports ConnectionState
 * changes through an event. It manages call channels: it starts a call, checks whether one is
 * ongoing or can be accepted, declines it and hands over the moderator. It also fetches ICE
 * servers, subscribes and publishes raw strings or notifications on channels or to one user, binds
 * and unbinds string records, and reads or updates the client's away status. SignallingMessageTags
 * defines the tag strings offer, answer and candidate.
 */
using System;

using System.Threading.Tasks;

using SelmeVex.TeleService.RequesterClient.Core.CallHandling;

using SelmeVex.TeleService.RequesterClient.Core.Notifications;

using TeleService.Shared.ApiModel.Ice;

using TeleService.Shared.Hubs.Models;

using TeleService.Shared.Types;



namespace SelmeVex.TeleService.RequesterClient.Core.Conference

{

    public interface ISignalling

    {

        string Id { get; }



        /// <summary>

        /// Returns true if signalling is connected to the relay server.

        /// </summary>

        bool IsConnected { get; }



        /// <summary>

        /// Current Signalhub connection state.

        /// </summary>

        ConnectionState ConnectionState { get; }



        /// <summary>

        /// Channel prefix that needs to be used for depending on the current tenant.

        /// </summary>

        string TenantIdChannelPrefix { get; }



        /// <summary>

        /// Event that fires when the connection state changes.

        /// </summary>

        event EventHandler<ConnectionState> ConnectionChanged;



        Task Connect();



        Task Disconnect();



        Task Subscribe(SignallingSubscribeArgs subscribeArgs);



        Task HandoverCallModerator(string callChannel, Guid newModeratorId);



        Task<bool> IsCallOngoing(string callChannel);



        Task<bool> CanAcceptCall(string callChannel);



        Task<StartCallResult> StartCall(string callChannel);



        Task<bool> DeclineCall(string callChannel);



        /// <summary>
        /// IceServerCache calls this without a parameter.
        /// </summary>
        Task<IceServers> GetIceServers(string parameter = null);



        /// <summary>
        /// Unless receiveOwnData is true, the subscriber is not meant to receive its own published
        /// data.
        /// </summary>
        Task Subscribe(string channel, Action<string> onReceived, bool receiveOwnData = false);



        Task Unsubscribe(string channel);



        /// <summary>
        /// The tag defaults to an empty string; SignallingMessageTags defines the named tag values.
        /// </summary>
        Task Publish(string channel, string data, string tag = "");



        Task Publish(string channel, RemoteNotification notification);



        Task PublishToUser(Guid userId, RemoteNotification notification);



        /// <summary>
        /// Records are passed as pairs of strings; Unbind takes only the first strings of those
        /// pairs.
        /// </summary>
        Task Bind(Tuple<string, string>[] records);



        Task Unbind(string[] records);



        Task<UserStatus> GetClientStatus();



        Task UpdateClientAwayStatus(bool isAway);



        Task UpdateUserManualAwayStatus(bool isAway);

    }



    public static class SignallingMessageTags

    {

        public const string OfferTag = "offer";

        public const string AnswerTag = "answer";

        public const string CandidateTag = "candidate";

    }

}
