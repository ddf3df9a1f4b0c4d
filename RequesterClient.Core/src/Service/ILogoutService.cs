using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Service
{
    /// <summary>
    /// Logout service.
    /// </summary>
    public interface ILogoutService
    {
        /// <summary>
        /// Logouts current user without confirmation.
        /// </summary>
        /// <returns>The async.</returns>
        Task LogoutAsync();

        /// <summary>
        /// Does not remove any of the ids i.e. can be used to "soft" logout users.
        /// </summary>
        /// <returns>The support logout.</returns>
        Task SoftLogout();

        /// <summary>
        /// Dismisses any presented incidents or conferences first.
        /// </summary>
        /// <returns>The async.</returns>
        /// <param name="showDialog">Should we show a dialog closing ongoing incidents?</param>
        Task EmergencyLogoutAsync(bool showDialog = true);

        /// <summary>
        /// Dismisses any presented incidents or conferences first.
        /// </summary>
        /// <returns>The async.</returns>
        /// <param name="dialogMessage">Message of the dialog.</param>
        Task EmergencyLogoutAsync(string dialogMessage);

        /// <summary>
        /// Logout the users paired device too.
        /// </summary>
        /// <returns>The pared device.</returns>
        Task LogoutPairedDevice();
    }
}
