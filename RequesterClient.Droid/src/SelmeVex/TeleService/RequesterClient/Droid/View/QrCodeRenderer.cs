/*
 * Renders a ZXing barcode image view as an Android ImageView whose bitmap is generated here.
 * OnElementChanged creates the ImageView once and draws the code. After that, changes to the
 * barcode value or visibility redraw it. Regenerate is the single drawing path and does nothing
 * while there is no value or native view, or while the element is hidden.
 */
using Android.Content;
using Android.Graphics;
using Android.Widget;
using System.ComponentModel;
using XFQrRenderer = SelmeVex.TeleService.RequesterClient.Droid.View.QrCodeRenderer;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Platform.Android.AppCompat;
using ZXing.Mobile;
using XFQrCodeView = ZXing.Net.Mobile.Forms.ZXingBarcodeImageView;

namespace SelmeVex.TeleService.RequesterClient.Droid.View
{
    /// <inheritdoc cref="ViewRenderer" />
    public class QrCodeRenderer : ViewRenderer<XFQrCodeView, ImageView>
    {
        /// <inheritdoc/> 
        public QrCodeRenderer(Context context) : base(context)
        {
        }

        /// <inheritdoc cref="ElementPropertyChanged" />
        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // Only value and visibility changes trigger a redraw, so a new format or new options
            // take effect at the next value or visibility change.
            if (e.PropertyName == XFQrCodeView.BarcodeValueProperty.PropertyName ||
                e.PropertyName == XFQrCodeView.IsVisibleProperty.PropertyName)
            {
                Regenerate();
            }
        }

        /// <inheritdoc cref="OnElementChanged" />
        protected override void OnElementChanged(ElementChangedEventArgs<XFQrCodeView> e)
        {
            base.OnElementChanged(e);

            if (e.NewElement == null)
            {
                return;
            }

            // The ImageView is created only when none exists, so a renderer reused for a new
            // element keeps its native view.
            if (Control == null)
            {
                SetNativeControl(new ImageView(Context));
            }

            Regenerate();
        }

        private void Regenerate()
        {
            // A hidden element is skipped; because IsVisible changes also call Regenerate, the
            // code is drawn once the view becomes visible.
            if (string.IsNullOrEmpty(Element?.BarcodeValue) || Control == null || !Element.IsVisible)
            {
                return;
            }

            var writer = new BarcodeWriter();

            // The element's options replace the writer's only when supplied; otherwise the writer
            // keeps its own defaults.
            if (Element.BarcodeOptions != null)
            {
                writer.Options = Element.BarcodeOptions;
            }
            writer.Format = Element.BarcodeFormat;
            Control.SetImageBitmap(writer.Write(Element.BarcodeValue)); 
        }
    }
}
