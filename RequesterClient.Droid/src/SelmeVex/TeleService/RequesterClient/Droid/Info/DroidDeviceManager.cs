/*
 * Tells the shared Forms code that it runs on Android: IsAndroid is true, IsIOS and IsUWP are
 * false.
 */
using SelmeVex.TeleService.RequesterClient.Forms.Helpers;

namespace SelmeVex.TeleService.RequesterClient.Droid.Info
{
    public class DroidDeviceManager : FormsDeviceManager
    {
        public override bool IsIOS => false;
        public override bool IsAndroid => true;

        public override bool IsUWP => false;
    }
}
