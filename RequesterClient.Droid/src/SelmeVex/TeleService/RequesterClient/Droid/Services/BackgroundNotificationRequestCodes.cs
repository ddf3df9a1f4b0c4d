/*
 * Two fixed codes that tell ongoing-call and incoming-call background notifications apart.
 */
namespace SelmeVex.TeleService.RequesterClient.Droid.Services
{
    public enum BackgroundNotificationRequestCodes
    {
        OngoingCallInBackground = 0,
        IncomingCallInBackground = 1
    }
}
