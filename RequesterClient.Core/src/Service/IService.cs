namespace SelmeVex.TeleService.RequesterClient.Core.Service
{
    /// <summary>
    /// Marker interface for identifying a service.
    /// Allows for defining base behaviour of services regardless of their actual implementation.
    /// Should only include methods that are required in the DI and resolved and therefore actually required in the services use.
    /// </summary>
    public interface IService
    {
        /// <summary>
        /// Resets the current underlying <see cref="IApiClientV2"/> instance.
        /// </summary>
        void Reset();
    }
}
