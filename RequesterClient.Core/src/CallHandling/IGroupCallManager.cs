using System;

using System.Threading.Tasks;

using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;



namespace SelmeVex.TeleService.RequesterClient.Core.CallHandling

{

    /// <summary>
    /// Drives the group call lifecycle: inviting, accepting, declining, ending and reconnecting.
    /// </summary>
    public interface IGroupCallManager

    {

        /// <summary> Call state has changed </summary>

        event EventHandler<CallState> CallStateChanged;



        /// <summary> Indicates if we are connected with an active call </summary>

        bool IsCallActive { get; }



        /// <summary> The current state of the call </summary>

        CallState CallState { get; }



        /// <summary> Currently incident that is beeing called/has a call. It is only set after a a successfull <see cref="CallAsync"/>. </summary>

        Incident Incident { get; }



        /// <summary> The call room [incident.CallChannel]. Might be null if call hasn't been started yet.   </summary>

        string IncidentCallRoom { get; }



        /// <summary> True if we are currently either calling or in a call </summary>

        bool IsCallPendingOrActive { get; }



        /// <summary> Initiate a call for a incident </summary>

        /// <param name="incident">incident to invite participants from</param>

        Task CallAsync(Incident incident);



        /// <summary> Accept an incoming invite to the call </summary>

        Task AcceptCallInviteAsync();



        /// <summary> Decline a incoming invite to the call </summary>

        Task DeclineCallInviteAsync();



        /// <summary> Cancel any outgoing calls. Only valid while in <see cref="CallState.Inviting"/>.</summary>

        Task CancelOutgoingCallAsync();



        /// <summary> Leave a call and close all open connecitons. Only valid while <see cref="CallState.Active"/>. </summary>

        Task EndCallAsync();



        /// <summary> Connect back (recall) from the background after a lost connection</summary>

        Task ConnectFromBackground();



        /// <summary> Connecting from closed app when a signalR call is received </summary>

        event EventHandler<bool> IsReconnecting;

    }

}
