/*
 * Conference submenu choices with explicit values; zero is Unknown, flashlight on and off are
 * separate.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Conference
{
    public enum ConferenceSubMenuSelection
    {
        Unknown = 0,

        ScreenSharing = 1,

        CropMode = 2,
        FlashlightOn = 3,
        FlashlightOff = 4
    }
}
