/*
 * Signalling messages exchanged between paired devices, each sent under a tag that is passed to
 * SignalingPayload and picks the message kind. ReceiverId and SenderId are device ids that
 * PairingManager compares case-insensitively with its own id and its stored peer. Subclasses add
 * call and file data under a fixed tag.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.DevicePairing.Payloads
{
    using RequesterClient.Core.Service;

    public class PairedDeviceBaseSignalingPayload : SignalingPayload
    {
        /// <summary>
        /// Tags are compared with string equality when a message is dispatched, so both devices
        /// must use exactly these values.
        /// </summary>
        public const string TagPairDevice = "pairDevice";
        public const string TagPairedDeviceUnpair = "tagPairedDeviceUnpair";
        public const string TagPairedDeviceInviteCall = "tagPairedDeviceInviteCall";
        public const string TagPairedDeviceAcceptCall = "tagPairedDeviceAcceptCall";
        public const string TagPairedDeviceCallStarted = "tagPairedDeviceCallStarted";
        public const string TagPairedDeviceCallEnded = "tagPairedDeviceCallEnded";
        public const string TagHostAppSuspended = "tagHostAppSuspended";
        public const string TagHostAppResumed = "tagHostAppResumed";
        public const string TagPairedDevicePing = "tagPairedDevicePing";
        public const string TagPairedDeviceCallState = "tagPairedDeviceCallState";
        public const string TagPairedDeviceFile = "tagPairedDeviceFile";

        public string SenderId { get; set; }

        public string ReceiverId { get; set; }

        public PairedDeviceBaseSignalingPayload(string receiverDeviceId, string senderDeviceId,
            string tag) : base(tag)
        {
            this.ReceiverId = receiverDeviceId;
            this.SenderId = senderDeviceId;
        }
    }
}
