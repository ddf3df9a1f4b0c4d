using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Helper
{
    /// <summary>
    /// Shows or hides the notification that marks diagnostics mode.
    /// </summary>
    public interface IDiagnosticsHelper
    {
        /// <summary>
        /// Shows a notification that the app is in debug mode.
        /// </summary>
        Task ShowDiagnosticsNotification();

        /// <summary>
        /// Hides the diagnosics notification
        /// </summary>
        void HideDiagnosticsNotification();
    }
}
