// Stand-in for Xam.Plugin.Media (not served here): picking or taking a photo/video is answered by the device.
// Seam: MediaImplementation.DeviceHook (set by the Android device stand-in); no hook = null, as if the user cancelled.
using System;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    /// <summary>
    /// A picked or captured file. The app owns the file at <see cref="Path"/> and deletes it after
    /// use, so the device hands out a copy.
    /// </summary>
    public class MediaFile
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class PickMediaOptions
    {
    }

    public class StoreCameraMediaOptions
    {
        /// <summary>
        /// File name for the captured media.
        /// </summary>
        public string Name { get; set; }

        public bool SaveMetaData { get; set; }
    }

    public class StoreVideoOptions : StoreCameraMediaOptions
    {
    }

    /// <summary>
    /// Each call completes with null when the user cancels.
    /// </summary>
    public interface IMedia
    {
        Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null);

        Task<MediaFile> PickVideoAsync();

        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);

        Task<MediaFile> TakeVideoAsync(StoreVideoOptions options);
    }
}

namespace Plugin.Media
{
    /// <summary>
    /// What the app asks the device for.
    /// </summary>
    public enum MediaAction
    {
        PickPhoto,
        PickVideo,
        TakePhoto,
        TakeVideo
    }

    public static class CrossMedia
    {
        private static readonly Lazy<IMedia> implementation = new Lazy<IMedia>(() => new MediaImplementation());

        public static IMedia Current => implementation.Value;
    }

    public class MediaImplementation : IMedia
    {
        /// <summary>
        /// Answers a request with a file, or null when the user cancels. The second argument is
        /// the options the app passed (null, <see cref="PickMediaOptions"/>,
        /// <see cref="StoreCameraMediaOptions"/> or <see cref="StoreVideoOptions"/>).
        /// </summary>
        public static Func<MediaAction, object, Task<MediaFile>> DeviceHook { get; set; }

        public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null) => Ask(MediaAction.PickPhoto, options);

        public Task<MediaFile> PickVideoAsync() => Ask(MediaAction.PickVideo, null);

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options) => Ask(MediaAction.TakePhoto, options);

        public Task<MediaFile> TakeVideoAsync(StoreVideoOptions options) => Ask(MediaAction.TakeVideo, options);

        private static Task<MediaFile> Ask(MediaAction action, object options)
        {
            return DeviceHook?.Invoke(action, options) ?? Task.FromResult<MediaFile>(null);
        }
    }
}
