// Stand-in for Xamarin.FFImageLoading's helpers, work, args, cache and transformation types (not served here).
// Seam: UnitsExtensions.Density (settable by the Android device stand-in, default 1 pixel per dp).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using FFImageLoading.Work;

namespace FFImageLoading.Helpers
{
    /// <summary>
    /// Logger the image service writes to.
    /// </summary>
    public interface IMiniLogger
    {
        void Debug(string message);

        void Error(string errorMessage);

        void Error(string errorMessage, Exception ex);
    }

    /// <summary>
    /// Makes disk cache keys from image paths and URLs.
    /// </summary>
    public interface IMD5Helper
    {
        string MD5(string input);
    }

    public class MD5Helper : IMD5Helper
    {
        /// <summary>
        /// Hex digest of the UTF-8 bytes, upper case.
        /// </summary>
        public string MD5(string input)
        {
            return Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(input)));
        }
    }
}

namespace FFImageLoading.Cache
{
    public interface IDiskCache
    {
        /// <summary>
        /// Path of the cached file for the key, or null if it is not cached.
        /// </summary>
        Task<string> GetFilePathAsync(string key);

        /// <summary>
        /// Stores the bytes under the key, replacing an earlier entry.
        /// </summary>
        Task AddAsync(string key, byte[] bytes);
    }

    /// <summary>
    /// One file per key in the cache folder; a file is written under a temporary name and then
    /// renamed, so a reader never sees half of it.
    /// </summary>
    public class SimpleDiskCache : IDiskCache
    {
        private readonly string folder;

        public SimpleDiskCache(string folder)
        {
            this.folder = folder;
        }

        public Task<string> GetFilePathAsync(string key)
        {
            var path = Path.Combine(folder, key);
            return Task.FromResult(File.Exists(path) ? path : null);
        }

        public async Task AddAsync(string key, byte[] bytes)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, key);
            var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllBytesAsync(temporaryPath, bytes);
            File.Move(temporaryPath, path, overwrite: true);
        }
    }
}

namespace FFImageLoading.Work
{
    public enum InterpolationMode
    {
        Default,
        None,
        Low,
        Medium,
        High
    }

    /// <summary>
    /// Where a loaded image came from.
    /// </summary>
    public enum LoadingResult
    {
        DiskCache,
        Internet,
        Disk
    }

    /// <summary>
    /// A change applied to a loaded image; the key tells transformed images apart in a cache.
    /// There are no decoded bitmaps here, so the stand-ins only carry the key.
    /// </summary>
    public interface ITransformation
    {
        string Key { get; }
    }
}

namespace FFImageLoading.Transformations
{
    /// <summary>
    /// Crops the image to a circle.
    /// </summary>
    public class CircleTransformation : ITransformation
    {
        public string Key => "CircleTransformation";
    }
}

namespace FFImageLoading.Args
{
    public class DownloadStartedEventArgs : EventArgs
    {
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class SuccessEventArgs : EventArgs
    {
        public SuccessEventArgs(LoadingResult loadingResult)
        {
            LoadingResult = loadingResult;
        }

        public LoadingResult LoadingResult { get; }
    }
}

namespace FFImageLoading.Extensions
{
    public static class UnitsExtensions
    {
        /// <summary>
        /// Screen pixels per density-independent pixel; the Android device stand-in sets it.
        /// </summary>
        public static float Density { get; set; } = 1f;

        public static float PixelsToDp(this int pixels)
        {
            return pixels / Density;
        }
    }
}
