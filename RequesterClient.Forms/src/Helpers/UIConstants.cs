/*
 * Shared layout and input limits: tablet side-menu and incident-filter sizes, the default
 * notification row height, minimum AR anchor and plane counts with anchor scale bounds, and caps
 * on incident title and description length.
 */
namespace SelmeVex.TeleService.RequesterClient.Forms.Helpers {
    public static class UIConstants {
        public const double TabletMainScreenSideMenuWidth = 64;

        public const double TabletIncidentFilterLeftOffset = 65;

        public const double TabletIncidentFilterWidth = 320;

        public const double NotificationItemDefaultHeight = 44;

        public const int MinimumNumberOfArAnchors = 20;

        public const int MinimumNumberOfArPlanes = 1;

        public const float MinArAnchorScaleFactor = 0.05f;

        public const float MaxArAnchorScaleFactor = 10f;

        public const int IncidentTitleMaxLength = 30;

        public const int IncidentDescriptionMaxLength = 200;
    }
}
