/*
 * Tells the paired device that a call has started and carries the incident id; the tag is always
 * TagPairedDeviceCallStarted.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.DevicePairing.Payloads
{
    public class PairedDeviceCallStartedPayload : PairedDeviceBaseSignalingPayload
    {
        public long IncidentId { get; set; }

        public PairedDeviceCallStartedPayload(string receiverDeviceId, string senderDeviceId, long incidentId) :
            base(receiverDeviceId, senderDeviceId, TagPairedDeviceCallStarted)
        {
            this.IncidentId = incidentId;
            this.ReceiverId = receiverDeviceId;
            this.SenderId = senderDeviceId;
        }
    }
}
