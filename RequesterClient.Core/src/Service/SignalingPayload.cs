namespace SelmeVex.TeleService.RequesterClient.Core.Service
{
    /// <summary>
    /// Payload to be sent from client to server
    /// </summary>
    public class SignalingPayload
    {
        public string Tag { get; set; }
        public string UserId { get; set; }

        /// <summary>
        /// UserId is left unset here. Only the tag is required.
        /// </summary>
        public SignalingPayload(string tag)
        {
            Tag = tag;
        }
    }
}
