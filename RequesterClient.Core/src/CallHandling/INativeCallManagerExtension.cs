using System;

using System.Threading.Tasks;

using SelmeVex.TeleService.RequesterClient.Core.Notifications;



namespace SelmeVex.TeleService.RequesterClient.Core.CallHandling

{

    /// <summary>

    /// Represents a native call manager interface used for bridging group call logic to any native call manager

    /// Providing UI and real-time audio support.

    /// </summary>

    public interface INativeCallManagerExtension : IDisposable

    {

        /// <summary>
        /// Bridges group call events to the native call UI. Each Report method mirrors one call
        /// action.
        /// </summary>
        Task ReportIncomingCall(RemoteNotification callNotification, CallInvitationState callInvitationState);

        Task ReportStartOutgoingCall(string displayName);

        Task ReportEndCall();

        Task ReportAcceptCallInvite();

        Task ReportDeclineCallInvite();

    }

}
