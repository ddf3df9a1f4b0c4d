/*
 * Media error kinds; None, Initialization and CameraInitialization reuse the values 0, 1 and 2 of
 * the first three members.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Media
{
    public enum MediaExceptionType
    {
        Other,
        MicrophonePermission,
        CameraPermission,
        Undefined,
        None = Other,
        Initialization = MicrophonePermission,
        CameraInitialization = CameraPermission
    }
}
