/*
 * Reports to the paired device whether a call is active, defaulting to false; the tag is always
 * TagPairedDeviceCallState.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.DevicePairing.Payloads
{
    public class PairedDeviceCallStatePayload : PairedDeviceBaseSignalingPayload
    {
        public bool IsCallActive { get; }

        public PairedDeviceCallStatePayload(string receiverDeviceId, string senderDeviceId, bool isCallActive = false) : base(receiverDeviceId, senderDeviceId, TagPairedDeviceCallState)
        {
            this.IsCallActive = isCallActive;
        }
    }
}
