/*
 * Image control preset for round profile pictures: it fills its bounds, downsamples to the view
 * size in device-independent units, shows the profile placeholder while loading or after failure,
 * and retries a failed load three times 200 ms apart.
 */
using FFImageLoading.Forms;
using FFImageLoading.Work;
using GalaSoft.MvvmLight.Ioc;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using System.Collections.Generic;
using Xamarin.Forms;
using FFCircleTransformation = FFImageLoading.Transformations.CircleTransformation;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Component
{
    public class CircleCachedImage: CachedImage
    {
        public CircleCachedImage()
        {
            Aspect = Aspect.Fill;
            DownsampleToViewSize = true;
            DownsampleUseDipUnits = true;
            // Placeholders are shown without the circle crop.
            TransformPlaceholders = false;
            ErrorPlaceholder = ImageResources.ProfilePageUserImagePlaceholder;
            LoadingPlaceholder = ImageResources.ProfilePageUserImagePlaceholder;
            RetryCount = 3;
            RetryDelay = 200;
            // On UWP the transformation is resolved from SimpleIoc, so one must be registered
            // there; other platforms use FFImageLoading's circle transformation.
            if (Device.RuntimePlatform == Device.UWP)
            {
                Transformations = new List<ITransformation>
                {
                    SimpleIoc.Default.GetInstance<ITransformation>()
                };
            }
            else
            {
                Transformations = new List<ITransformation>
                {
                    new FFCircleTransformation()
                };
            }
        }
    }
}
