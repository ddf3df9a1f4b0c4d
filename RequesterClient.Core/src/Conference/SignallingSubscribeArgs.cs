/*
 * Options for one channel subscription: the channel name, whether your own messages are echoed
 * back, and callbacks for messages and for peers joining or leaving.
 */
using System;

namespace SelmeVex.TeleService.RequesterClient.Core.Conference
{
    public class SignallingSubscribeArgs
    {
        public bool ReceiveOwnMessages { get; set; }
        public string ChannelName { get; set; }
        public Action<SignallingMessage> OnMessageReceived { get; set; }
        public Action<SignallingPeer> OnClientSubscribe { get; set; }
        public Action<SignallingPeer> OnClientUnsubscribe { get; set; }
    }
}
