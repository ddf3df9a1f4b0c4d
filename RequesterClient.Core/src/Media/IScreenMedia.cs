/*
 * Declares starting, stopping and disposing a screen share on a channel, with a default annotation
 * color string.
 */
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Media
{
    public interface IScreenMedia
    {
        Task StartScreenShare(string channel, string annotationColor = "#FF1ED8F5");

        Task StopScreenShare();

        Task DisposeScreenShare();

        bool IsScreenShared { get; }
    }
}
