/*
 * Reports AR availability through the ARCore availability check, using the current activity when
 * there is one and the application context otherwise.
 */
using SelmeVex.TeleService.RequesterClient.Core.Media;
using Plugin.CurrentActivity;
using Android.Content;
using Android.Util;
using Java.Lang;
using Google.AR.Core;
using Google.AR.Core.Exceptions;

namespace SelmeVex.TeleService.RequesterClient.Droid.Ar
{
    public class ArUtils : IArUtils
    {
        public bool IsArSupported =>
            (CrossCurrentActivity.Current.Activity ?? global::Android.App.Application.Context).IsArCoreSupportedAndUpToDate();
    }
}
