using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    /// <summary>
    /// Checks at startup whether this app version may still be used.
    /// </summary>
    public interface IAppVersionController
    {
        /// <returns>true if an app update is required</returns>
        Task<bool> CheckIfAppUpdateIsRequired();

        /// <summary>
        /// Handles the case where an app update is required.
        /// </summary>
        Task HandleAppUpdateRequired();
    }
}
