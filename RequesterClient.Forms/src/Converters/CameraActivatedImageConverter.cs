/*
 * Maps the camera-on flag to the call video icon: true shows the video-on image and false the
 * video-off image.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using System;
using System.Globalization;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    public class CameraActivatedImageConverter : GenericValueConverter<bool, string>
    {
        public override string Convert(bool value, object parameter, CultureInfo culture)
        {
            var result = (bool)value
                ? ImageResources.IconCallVideoOn
                : ImageResources.IconCallVideoOff;

            return result;
        }
    }
}
