using System;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Core.Notifications
{
    /// <summary>
    /// Notifications created by the app to inform the user in app
    /// </summary>
    public sealed class LocalAppNotification : Notification
    {
        /// <summary>
        /// <see cref="LocalAppNotificationType"/>
        /// </summary>
        public LocalAppNotificationType Type { get; }

        /// <summary>
        /// Does the notification have two buttons?
        /// </summary>
        public bool HasTwoButtons { get; }

        /// <summary>
        /// Action to execute when dismissed?
        /// </summary>
        public Func<Task> DismissAction { get; } 

        /// <summary>
        /// Icon aspect fit?
        /// </summary>
        public bool IconAspectFit { get; }

        /// <summary>
        /// Does the notification stay until the user dismisses it, whatever its duration?
        /// </summary>
        public bool WaitForUserDismissal { get; }

        /// <summary>
        /// May the user dismiss the notification?
        /// </summary>
        public bool ManuallyDismissable { get; }

        /// <summary>
        /// A file that belongs to the notification alone: it is deleted when the notification is
        /// dismissed without being tapped.
        /// </summary>
        public string FilePathToDelete { get; }

        /// <summary>
        /// Does the notification's automation id carry a timestamp, to tell repeated ones apart?
        /// </summary>
        public bool TimestampForAutomationId { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalAppNotification"/> class.
        /// </summary>
        public LocalAppNotification(LocalAppNotificationType type, string title = "", string message = "", Func<Task> tapAction = null, Func<Task> dismissAction = null , int duration = 3000, long incidentId = 0, bool hasTwoButtons = false, string iconPath = null, bool iconAspectFit = false,
            bool waitForUserDismissal = false, string userImageUrl = null, string imageResource = null, bool manuallyDismissable = false, string filePathToDelele = null, bool timestampForAutomationId = false, int? displayTime = null)
        {
            this.Title = title;
            this.Message = message;
            this.Type = type;
            this.HasTwoButtons = hasTwoButtons;
            // The first of icon path, image resource and user image that is given; without any,
            // two-button notifications get the user placeholder image and others keep no icon.
            this.IconPath = iconPath ?? imageResource ?? userImageUrl ?? (hasTwoButtons ? ImageResources.ProfilePageUserImagePlaceholder : null);

            // New notifications always start out needing display.
            this.NeedsDisplay = true;
            this.TapAction = tapAction;
            this.DismissAction = dismissAction;
            this.Duration = displayTime ?? duration;
            this.IncidentId = incidentId;
            this.IconAspectFit = iconAspectFit;
            this.WaitForUserDismissal = waitForUserDismissal;
            this.ManuallyDismissable = manuallyDismissable;
            this.FilePathToDelete = filePathToDelele;
            this.TimestampForAutomationId = timestampForAutomationId;
        }

        /// <summary>
        /// Compares this notification to another notification
        /// </summary>
        public override int CompareTo(Notification other)
        {
            // remote notifications go before app notifications
            if (other is RemoteNotification remoteOther)
            {
                // app notifications are offset by 1000
                return (((int)this.Type) + 1000).CompareTo((int) remoteOther.Type);
            }

            // A smaller type value sorts first, so enum order sets priority and reordering the
            // enum changes which notification shows first.
            if (other is LocalAppNotification appNot)
            {
                // app notifications are compared by type, so that the error type has highest priority
                return this.Type.CompareTo(appNot.Type);
            }

            // Any other kind of notification counts as greater, so app notifications sort before
            // it.
            return 1;
        }
    }
}
