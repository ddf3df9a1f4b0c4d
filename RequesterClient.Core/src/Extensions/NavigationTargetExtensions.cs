/*
 * Classifies navigation targets with two switch statements: one lists the pages that may change
 * orientation, the other lists the pages reachable before login, and any target not listed in a
 * switch gives false.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Extensions
{
    public static class NavigationTargetExtensions
    {
        public static bool AllowsOrientationChange(this NavigationTarget navigationTarget)
        {
            switch (navigationTarget)
            {
                case NavigationTarget.IncomingCallPage:
                case NavigationTarget.OutgoingCallPage:
                case NavigationTarget.ConferencePage:
                case NavigationTarget.ImagePreviewPage:
                case NavigationTarget.VideoPreviewPage:
                case NavigationTarget.EndedCallPage:
                // DebugPage is in both lists, so it allows rotation and also counts as a pre-login
                // page.
                case NavigationTarget.DebugPage:
                    return true;
                // Any target not named above, including any value added to the enum, stays locked
                // to one orientation until it is listed here.
                default:
                    return false;
            }
        }

        public static bool IsPreLoginPage(this NavigationTarget navigationTarget)
        {
            switch (navigationTarget)
            {
                case NavigationTarget.LoginPage:
                case NavigationTarget.RegistrationPersonalDataPage:
                case NavigationTarget.RegistrationAccountDataPage:
                case NavigationTarget.ResetPasswordPage:
                case NavigationTarget.DebugPage:
                case NavigationTarget.NetworkStatusPage:
                    return true;
                default:
                    return false;
            }
        }
    }
}
