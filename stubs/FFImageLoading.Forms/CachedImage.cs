// Stand-in for Xamarin.FFImageLoading.Forms' CachedImage (not served here): loads its Source through ImageService.Instance.Config (HttpClient, disk cache) and reports the outcome.
// Seams: ImageService.Instance.Config (FFImageLoading stand-in); events and SuccessCommand are raised with Device.BeginInvokeOnMainThread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using FFImageLoading.Args;
using FFImageLoading.Work;
using Xamarin.Forms;
using ErrorEventArgs = FFImageLoading.Args.ErrorEventArgs;

namespace FFImageLoading.Forms
{
    /// <summary>
    /// An image view that loads <see cref="Source"/> when it is set. A URL is looked up in the disk
    /// cache under the MD5 of the URL as written, else downloaded with the configured HttpClient
    /// (DownloadStarted first) and stored there; a file has to exist. A failure is tried again
    /// <see cref="RetryCount"/> times, <see cref="RetryDelay"/> ms apart, before Error is raised;
    /// otherwise Success is raised and <see cref="SuccessCommand"/> executed. Images are not
    /// decoded, and placeholders, downsampling and transformations are kept for the renderer. A
    /// load whose source has been replaced meanwhile reports nothing.
    /// </summary>
    public class CachedImage : View
    {
        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(CachedImage), propertyChanged: SourceChanged);

        public static readonly BindableProperty AspectProperty =
            BindableProperty.Create(nameof(Aspect), typeof(Aspect), typeof(CachedImage), Aspect.AspectFit);

        public static readonly BindableProperty DownsampleWidthProperty =
            BindableProperty.Create(nameof(DownsampleWidth), typeof(double), typeof(CachedImage), 0d);

        public static readonly BindableProperty DownsampleHeightProperty =
            BindableProperty.Create(nameof(DownsampleHeight), typeof(double), typeof(CachedImage), 0d);

        public static readonly BindableProperty DownsampleToViewSizeProperty =
            BindableProperty.Create(nameof(DownsampleToViewSize), typeof(bool), typeof(CachedImage), false);

        public static readonly BindableProperty DownsampleUseDipUnitsProperty =
            BindableProperty.Create(nameof(DownsampleUseDipUnits), typeof(bool), typeof(CachedImage), false);

        public static readonly BindableProperty TransformPlaceholdersProperty =
            BindableProperty.Create(nameof(TransformPlaceholders), typeof(bool), typeof(CachedImage), true);

        public static readonly BindableProperty ErrorPlaceholderProperty =
            BindableProperty.Create(nameof(ErrorPlaceholder), typeof(ImageSource), typeof(CachedImage));

        public static readonly BindableProperty LoadingPlaceholderProperty =
            BindableProperty.Create(nameof(LoadingPlaceholder), typeof(ImageSource), typeof(CachedImage));

        public static readonly BindableProperty RetryCountProperty =
            BindableProperty.Create(nameof(RetryCount), typeof(int), typeof(CachedImage), 3);

        public static readonly BindableProperty RetryDelayProperty =
            BindableProperty.Create(nameof(RetryDelay), typeof(int), typeof(CachedImage), 250);

        public static readonly BindableProperty SuccessCommandProperty =
            BindableProperty.Create(nameof(SuccessCommand), typeof(ICommand), typeof(CachedImage));

        public static readonly BindableProperty TransformationsProperty =
            BindableProperty.Create(nameof(Transformations), typeof(List<ITransformation>), typeof(CachedImage), defaultValueCreator: b => new List<ITransformation>());

        private int currentLoad;

        public event EventHandler<DownloadStartedEventArgs> DownloadStarted;

        public event EventHandler<ErrorEventArgs> Error;

        public event EventHandler<SuccessEventArgs> Success;

        [TypeConverter(typeof(ImageSourceConverter))]
        public ImageSource Source
        {
            get => (ImageSource)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public Aspect Aspect
        {
            get => (Aspect)GetValue(AspectProperty);
            set => SetValue(AspectProperty, value);
        }

        public double DownsampleWidth
        {
            get => (double)GetValue(DownsampleWidthProperty);
            set => SetValue(DownsampleWidthProperty, value);
        }

        public double DownsampleHeight
        {
            get => (double)GetValue(DownsampleHeightProperty);
            set => SetValue(DownsampleHeightProperty, value);
        }

        public bool DownsampleToViewSize
        {
            get => (bool)GetValue(DownsampleToViewSizeProperty);
            set => SetValue(DownsampleToViewSizeProperty, value);
        }

        public bool DownsampleUseDipUnits
        {
            get => (bool)GetValue(DownsampleUseDipUnitsProperty);
            set => SetValue(DownsampleUseDipUnitsProperty, value);
        }

        public bool TransformPlaceholders
        {
            get => (bool)GetValue(TransformPlaceholdersProperty);
            set => SetValue(TransformPlaceholdersProperty, value);
        }

        [TypeConverter(typeof(ImageSourceConverter))]
        public ImageSource ErrorPlaceholder
        {
            get => (ImageSource)GetValue(ErrorPlaceholderProperty);
            set => SetValue(ErrorPlaceholderProperty, value);
        }

        [TypeConverter(typeof(ImageSourceConverter))]
        public ImageSource LoadingPlaceholder
        {
            get => (ImageSource)GetValue(LoadingPlaceholderProperty);
            set => SetValue(LoadingPlaceholderProperty, value);
        }

        public int RetryCount
        {
            get => (int)GetValue(RetryCountProperty);
            set => SetValue(RetryCountProperty, value);
        }

        /// <summary>
        /// Milliseconds between tries.
        /// </summary>
        public int RetryDelay
        {
            get => (int)GetValue(RetryDelayProperty);
            set => SetValue(RetryDelayProperty, value);
        }

        /// <summary>
        /// Executed after Success, with the same event arguments.
        /// </summary>
        public ICommand SuccessCommand
        {
            get => (ICommand)GetValue(SuccessCommandProperty);
            set => SetValue(SuccessCommandProperty, value);
        }

        public List<ITransformation> Transformations
        {
            get => (List<ITransformation>)GetValue(TransformationsProperty);
            set => SetValue(TransformationsProperty, value);
        }

        private static void SourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((CachedImage)bindable).Load((ImageSource)newValue);
        }

        private async void Load(ImageSource source)
        {
            var load = Interlocked.Increment(ref currentLoad);
            if (source == null)
            {
                return;
            }

            var retryCount = RetryCount;
            var retryDelay = RetryDelay;
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    var result = await LoadOnce(source, load);
                    if (result == null || load != Volatile.Read(ref currentLoad))
                    {
                        return;
                    }

                    var args = new SuccessEventArgs(result.Value);
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Success?.Invoke(this, args);
                        var command = SuccessCommand;
                        if (command != null && command.CanExecute(args))
                        {
                            command.Execute(args);
                        }
                    });
                    return;
                }
                catch (Exception exception)
                {
                    if (attempt >= retryCount)
                    {
                        if (load == Volatile.Read(ref currentLoad))
                        {
                            Device.BeginInvokeOnMainThread(() => Error?.Invoke(this, new ErrorEventArgs(exception)));
                        }

                        return;
                    }
                }

                await Task.Delay(retryDelay);
                if (load != Volatile.Read(ref currentLoad))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Where the image came from, or null for a kind of source that is not loaded here.
        /// </summary>
        private async Task<LoadingResult?> LoadOnce(ImageSource source, int load)
        {
            switch (source)
            {
                case UriImageSource uriSource:
                    var config = ImageService.Instance.Config;
                    var key = config.MD5Helper.MD5(uriSource.Uri.OriginalString);
                    if (await config.DiskCache.GetFilePathAsync(key) != null)
                    {
                        return LoadingResult.DiskCache;
                    }

                    if (load == Volatile.Read(ref currentLoad))
                    {
                        Device.BeginInvokeOnMainThread(() => DownloadStarted?.Invoke(this, new DownloadStartedEventArgs()));
                    }

                    var bytes = await config.HttpClient.GetByteArrayAsync(uriSource.Uri);
                    await config.DiskCache.AddAsync(key, bytes);
                    return LoadingResult.Internet;
                case FileImageSource fileSource:
                    if (!File.Exists(fileSource.File))
                    {
                        throw new FileNotFoundException("Image file not found.", fileSource.File);
                    }

                    return LoadingResult.Disk;
                // A StreamImageSource or any other kind of source gives null here, so neither
                // Success nor Error is raised for it, unlike FFImageLoading, which also loads
                // images from streams.
                default:
                    return null;
            }
        }
    }
}

namespace FFImageLoading.Forms.Platform
{
    /// <summary>
    /// Platform start-up of CachedImage; here there is no renderer to register.
    /// </summary>
    public static class CachedImageRenderer
    {
        public static void Init(bool enableFastRenderer)
        {
        }
    }
}
