namespace SelmeVex.TeleService.RequesterClient.Core.CallHandling
{
    /// <summary>
    /// Call protocol version this client speaks.
    /// </summary>
    public static class Version
    {
        /// <summary>
        /// Must be at least the highest CallFeature value, or this client would disable its own
        /// features in a call with itself.
        /// </summary>
        public const int ClientCallVersion = 2;
    }
}
