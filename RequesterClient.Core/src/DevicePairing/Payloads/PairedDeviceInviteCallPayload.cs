/*
 * Invites the paired device into a call for the given incident, always sent under
 * TagPairedDeviceInviteCall.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.DevicePairing.Payloads
{
    using Messages;

    public class PairedDeviceInviteCallPayload : PairedDeviceBaseSignalingPayload
    {
        public long IncidentId { get; set; }

        public PairedDeviceInviteCallPayload(string receiverDeviceId, string senderDeviceId, long incidentId) : base(receiverDeviceId, senderDeviceId, TagPairedDeviceInviteCall)
        {
            this.IncidentId = incidentId;
            this.ReceiverId = receiverDeviceId;
            this.SenderId = senderDeviceId;
        }
    }
}
