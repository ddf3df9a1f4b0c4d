// Stand-in for ZXing.Net.Mobile.Forms' ZXingBarcodeImageView (not served here): an Image whose Source is the barcode as a PNG, made with ZXing.Net and SkiaSharp.
// Seam: Source, a StreamImageSource over the PNG bytes (a device stand-in or a test reads it like any image source).
using System.IO;
using SkiaSharp;
using Xamarin.Forms;
using ZXing.Common;

namespace ZXing.Net.Mobile.Forms
{
    /// <summary>
    /// Shows <see cref="BarcodeValue"/> encoded as <see cref="BarcodeFormat"/>, sized by
    /// <see cref="BarcodeOptions"/>. The image is made again whenever one of the three or the
    /// visibility changes; a hidden view or an empty value keeps the image it has.
    /// </summary>
    public class ZXingBarcodeImageView : Image
    {
        public static readonly BindableProperty BarcodeFormatProperty =
            BindableProperty.Create(nameof(BarcodeFormat), typeof(BarcodeFormat), typeof(ZXingBarcodeImageView), BarcodeFormat.QR_CODE, propertyChanged: Regenerate);

        public static readonly BindableProperty BarcodeOptionsProperty =
            BindableProperty.Create(nameof(BarcodeOptions), typeof(EncodingOptions), typeof(ZXingBarcodeImageView), propertyChanged: Regenerate);

        public static readonly BindableProperty BarcodeValueProperty =
            BindableProperty.Create(nameof(BarcodeValue), typeof(string), typeof(ZXingBarcodeImageView), propertyChanged: Regenerate);

        public BarcodeFormat BarcodeFormat
        {
            get => (BarcodeFormat)GetValue(BarcodeFormatProperty);
            set => SetValue(BarcodeFormatProperty, value);
        }

        /// <summary>
        /// Width, height and margin of the image in pixels, and the encoder's hints; the
        /// <see cref="BarcodeFormat"/> wins over a format given here.
        /// </summary>
        public EncodingOptions BarcodeOptions
        {
            get => (EncodingOptions)GetValue(BarcodeOptionsProperty);
            set => SetValue(BarcodeOptionsProperty, value);
        }

        public string BarcodeValue
        {
            get => (string)GetValue(BarcodeValueProperty);
            set => SetValue(BarcodeValueProperty, value);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == IsVisibleProperty.PropertyName)
            {
                Regenerate();
            }
        }

        private static void Regenerate(BindableObject bindable, object oldValue, object newValue)
        {
            ((ZXingBarcodeImageView)bindable).Regenerate();
        }

        private void Regenerate()
        {
            if (string.IsNullOrEmpty(BarcodeValue) || !IsVisible)
            {
                return;
            }

            var writer = new BarcodeWriterPixelData();
            if (BarcodeOptions != null)
            {
                writer.Options = BarcodeOptions;
            }

            writer.Format = BarcodeFormat;
            var pixelData = writer.Write(BarcodeValue);
            var png = EncodePng(pixelData);
            Source = ImageSource.FromStream(() => new MemoryStream(png));
        }

        /// <summary>
        /// ZXing's pixels are 32-bit BGRA, opaque black on white.
        /// </summary>
        private static byte[] EncodePng(ZXing.Rendering.PixelData pixelData)
        {
            var info = new SKImageInfo(pixelData.Width, pixelData.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using (var image = SKImage.FromPixelCopy(info, pixelData.Pixels))
            using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
            {
                return data.ToArray();
            }
        }
    }
}
