using Plugin.Connectivity.Abstractions;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    /// <summary>
    /// Indicates the type of network, changed by the platform specific implementation
    /// </summary>
    public interface INetworkManager
    {
        /// <summary>
        /// Indicates if the device hat at least a connection to the internet through rest
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Indicates if the device has connection to internet and signalling
        /// </summary>
        bool IsSignallingConnected { get; }

        /// <summary>
        /// Indicates the type of connection that is used to connect to the internet
        /// </summary>
        ConnectionType ConnectionType { get; }

        /// <summary>
        /// Updates the notifications shown about network state.
        /// </summary>
        Task RefreshNetworkNotifications();
    }
}
