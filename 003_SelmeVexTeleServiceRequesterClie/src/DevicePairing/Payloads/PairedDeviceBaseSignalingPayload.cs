namespace SelmeVex.TeleService.RequesterClient.Core.DevicePairing.Payloads
{
    using RequesterClient.Core.Service;

    /// <summary>
    /// Base message for device-to-device signalling. The tag selects how the receiver handles it,
    /// and ReceiverId and SenderId are compared case-insensitively against the device ids.
    /// </summary>
    public class PairedDeviceBaseSignalingPayload : SignalingPayload
    {
        /// <summary>
        /// These tag strings travel on the wire, so changing one breaks compatibility with the peer
        /// device.
        /// </summary>
        public static readonly string TagPairDevice = "pairDevice";
        public static readonly string TagPairedDeviceUnpair = "tagPairedDeviceUnpair";
        public static readonly string TagPairedDeviceInviteCall = "tagPairedDeviceInviteCall";
        public static readonly string TagPairedDeviceAcceptCall = "tagPairedDeviceAcceptCall";
        public static readonly string TagPairedDeviceCallStarted = "tagPairedDeviceCallStarted";
        public static readonly string TagPairedDeviceCallEnded = "tagPairedDeviceCallEnded";
        public static readonly string TagHostAppSuspended = "tagHostAppSuspended";
        public static readonly string TagHostAppResumed = "tagHostAppResumed";
        public static readonly string TagPairedDevicePing = "tagPairedDevicePing";
        public static readonly string TagPairedDeviceCallState = "tagPairedDeviceCallState";
        public static readonly string TagPairedDeviceFile = "tagPairedDeviceFile";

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
