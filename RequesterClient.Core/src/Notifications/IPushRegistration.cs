using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Notifications
{
    /// <summary>
    /// Push registration interface.
    /// </summary>
    public interface IPushRegistration
    {
        /// <summary>
        /// Registers push notifications on mobile apps.
        /// </summary>
        /// <returns><see cref="Task"/></returns>
        Task Register();

        /// <summary>
        /// Unregisters push notifications on mobile apps.
        /// </summary>
        /// <returns><see cref="Task"/></returns>
        Task Unregister();

        /// <summary>
        /// Gets the platform push token.
        /// </summary>
        string PlatformPushToken { get; }

        /// <summary>
        /// Gets the platform VOIP token. For iOS.
        /// </summary>
        string PlatformVoipToken { get; }

        /// <summary>
        /// Gets the push registration identifier.
        /// </summary>
        string PushRegistrationId { get; }
    }
}
