/*
 * Immutable message handed to channel subscribers: the sending peer, the publisher's tag and the
 * raw string payload, all fixed when it is built.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Conference
{
    public class SignallingMessage
    {
        public SignallingMessage(SignallingPeer sender, string tag, string data)
        {
            this.Sender = sender;
            this.Tag = tag;
            this.Content = data;
        }

        public SignallingPeer Sender { get; }

        public string Tag { get; }
        
        public string Content { get; }
    }
}
