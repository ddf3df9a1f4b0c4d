/*
 * Configures the FFImageLoading image service. Initialize sets a disk cache under the temp folder,
 * an HttpReadTimeout of 30 and this object as the library's logger. Each
 * HttpClientConfigurationChanged from the HTTP manager swaps in a new secure HttpClient, so image
 * downloads use the current token, tenant and proxy credentials. The class also implements
 * IMiniLogger by forwarding messages to the tagged logger.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Diagnostics;
using Remote.Sdk.Extensions;
using Remote.Sdk.Models;
using FFImageLoading;
using SelmeVex.TeleService.RequesterClient.Core.Certificates;
using System.Net.Http.Headers;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;
using FFImageLoading.Config;
using FFImageLoading.Helpers;
using FFImageLoading.Work;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    public class ImageManager : IImageManager, IMiniLogger
    {
        private readonly IHttpManager httpManager;
        private readonly IDeviceManager deviceManager;
        private readonly IFileAccess fileAccess;
        private readonly ILogger logger;

        public ImageManager(IHttpManager httpManager, ILogger logger, IDeviceManager deviceManager, IFileAccess fileAccess)
        {
            this.httpManager = httpManager;
            this.deviceManager = deviceManager;
            this.fileAccess = fileAccess;
            this.logger = logger.Tag(nameof(ImageManager));
            // The handler is subscribed in the constructor, so a change raised before or after
            // Initialize reaches it.
            this.httpManager.HttpClientConfigurationChanged += HttpClientConfigurationChangedHandler;
        }

        public void Debug(string message)
        {
            logger.Debug(message);
        }

        public void Error(string errorMessage)
        {
            logger.Error(errorMessage);
        }

        public void Error(string errorMessage, Exception ex)
        {
            logger.Error(errorMessage, ex);
        }

        public void Initialize()
        {
            var cachePath = Path.Combine(fileAccess.TempFolder, "FFImageCache");
            var config = new Configuration
            {
                DiskCachePath = cachePath,
                TransformPlaceholders = false,
                Logger = this,
                HttpReadTimeout = 30,
            };
            // No HttpClient is set here; the secure client is assigned only by the change handler.
            ImageService.Instance.Initialize(config);
        }

        private void HttpClientConfigurationChangedHandler(object sender, EventArgs e)
        {
            try
            {
                ImageService.Instance.Config.HttpClient = httpManager.CreateSecureHttpClient();
                // High interpolation is used on UWP and the library default elsewhere, and it is
                // set only when a configuration change fires.
                ImageService.Instance.Config.DownsampleInterpolationMode = deviceManager.IsUWP ? InterpolationMode.High : InterpolationMode.Default;
            }
            catch (Exception exception)
            {
                logger.Error("", exception);
            }
        }
    }
}
