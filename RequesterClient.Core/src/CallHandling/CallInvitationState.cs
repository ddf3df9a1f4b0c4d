namespace SelmeVex.TeleService.RequesterClient.Core.CallHandling

{

    /// <summary>
    /// Backed by long. Failed to DeclinedElsewhere mark an invitation that was not taken on this
    /// device; the members after Valid are the states reported to the native call manager.
    /// </summary>
    public enum CallInvitationState : long

    {

        /// <summary>

        /// A new incoming call has been created, but not reported to the user.

        /// </summary>

        New,



        /// <summary>

        /// An new incoming call could not be reported to the user and was canceled

        /// </summary>

        Failed,



        /// <summary>

        /// Call was canceled by the other side

        /// </summary>

        RemoteEnded,



        /// <summary>

        /// The call was unanswered for too long and was missed.

        /// </summary>

        Unanswered,



        /// <summary>

        /// The call was likely answered on the native UI or another device.

        /// </summary>

        AnsweredElsewhere,



        /// <summary>

        /// The call was declined via the native UI.

        /// </summary>

        DeclinedElsewhere,



        /// <summary>

        /// New incoming call has been created and reported to the user.

        /// </summary>

        Valid,



        /// <summary>

        /// An incoming call invitation was received.

        /// </summary>

        InvitationReceived,



        /// <summary>

        /// The invitation was accepted.

        /// </summary>

        InvitationAccepted,



        /// <summary>

        /// The call is connected.

        /// </summary>

        Connected,



        /// <summary>

        /// The invitation was canceled before it was answered.

        /// </summary>

        InvitationCanceled,



        /// <summary>

        /// The invitation was declined.

        /// </summary>

        InvitationDeclined,



        /// <summary>

        /// The call has ended.

        /// </summary>

        CallEnded,



        /// <summary>

        /// The accepted call is being connected.

        /// </summary>

        ConnectionEstablishing

    }

}
