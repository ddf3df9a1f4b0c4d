// Stand-in for Xamarin.FFImageLoading's ImageService (not served here): keeps the configuration (HttpClient, disk cache) for image loaders.
// Seam: ImageService.Instance.Config; the Forms CachedImage stand-in loads through Config.HttpClient and stores into Config.DiskCache.
using System;
using System.IO;
using System.Net.Http;
using FFImageLoading.Cache;
using FFImageLoading.Config;
using FFImageLoading.Helpers;

namespace FFImageLoading
{
    public class ImageService
    {
        private static readonly Lazy<ImageService> instance = new Lazy<ImageService>(() => new ImageService());
        private readonly object configLock = new object();
        private Configuration config;

        public static ImageService Instance => instance.Value;

        /// <summary>
        /// The configuration given to <see cref="Initialize"/>; before that, a default one.
        /// </summary>
        public Configuration Config
        {
            get
            {
                lock (configLock)
                {
                    if (config == null)
                    {
                        config = Complete(new Configuration());
                    }

                    return config;
                }
            }
        }

        /// <summary>
        /// Takes the configuration over and fills in what it leaves unset: an HttpClient with
        /// <see cref="Configuration.HttpReadTimeout"/>, a disk cache in
        /// <see cref="Configuration.DiskCachePath"/> and the MD5 helper for cache keys.
        /// </summary>
        public void Initialize(Configuration configuration)
        {
            lock (configLock)
            {
                config = Complete(configuration);
            }
        }

        /// <summary>
        /// Nothing is kept in memory here, so there is nothing to drop.
        /// </summary>
        public void InvalidateMemoryCache()
        {
        }

        private static Configuration Complete(Configuration configuration)
        {
            if (configuration.HttpClient == null)
            {
                configuration.HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(configuration.HttpReadTimeout) };
            }

            if (configuration.DiskCachePath == null)
            {
                configuration.DiskCachePath = Path.Combine(Path.GetTempPath(), "FFImageCache");
            }

            if (configuration.DiskCache == null)
            {
                configuration.DiskCache = new SimpleDiskCache(configuration.DiskCachePath);
            }

            if (configuration.MD5Helper == null)
            {
                configuration.MD5Helper = new MD5Helper();
            }

            return configuration;
        }
    }
}

namespace FFImageLoading.Config
{
    public class Configuration
    {
        /// <summary>
        /// Client for downloads; replaced whenever the app's token or proxy settings change.
        /// </summary>
        public HttpClient HttpClient { get; set; }

        public string DiskCachePath { get; set; }

        public IDiskCache DiskCache { get; set; }

        public IMD5Helper MD5Helper { get; set; }

        public bool TransformPlaceholders { get; set; } = true;

        public IMiniLogger Logger { get; set; }

        /// <summary>
        /// Timeout of reading a download, in seconds.
        /// </summary>
        public int HttpReadTimeout { get; set; } = 30;

        public FFImageLoading.Work.InterpolationMode DownsampleInterpolationMode { get; set; } = FFImageLoading.Work.InterpolationMode.Default;
    }
}
