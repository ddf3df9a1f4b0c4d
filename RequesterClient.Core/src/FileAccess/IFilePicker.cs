using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace SelmeVex.TeleService.RequesterClient.Core.FileAccess
{
    /// <summary>
    /// Picks a media file; options defaults to null.
    /// </summary>
    public interface IFilePicker
    {
        // Cannot add CameraOptions or other pickers via PickMediaOptions due to iOS not being able to add custom options
        Task<MediaFile> PickFileAsync(PickMediaOptions options = null);
    }
}
