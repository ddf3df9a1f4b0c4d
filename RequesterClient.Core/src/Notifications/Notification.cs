using System;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Notifications
{
    /// <summary>
    /// Base for all notifications; ordering is left to subclasses, and the manager lists displayed
    /// notifications in descending order of it.
    /// </summary>
    public abstract class Notification : IComparable, IComparable<Notification>
    {
        public abstract int CompareTo(Notification other);

        /// <summary>
        /// Gets or sets the title used for this notification
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the message used for this notification
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the path to the icon used for this notification
        /// </summary>
        public string IconPath { get; set; }

        /// <summary>
        /// Gets the separator to use when concatenating title and message to string.
        /// </summary>
        public string Separator
        {
            // Yields " - " only when both parts are non-empty, so a title or message alone is not
            // followed by a dangling separator.
            get
            {
                if (!string.IsNullOrEmpty(Title) && !string.IsNullOrEmpty(Message))
                {
                    return " - ";
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the optional incidentId to which this notification belongs
        /// </summary>
        public long IncidentId { get; protected set; } = -1;

        /// <summary>
        /// Gets how long (in ms) the NotificationManager should wait till invoking the DismissAction.
        /// </summary>
        public int Duration { get; protected set; }

        /// <summary>
        /// Gets an Action which is invoked once a user taps on this notification.
        /// </summary>
        public Func<Task> TapAction { get; protected set; }

        /// <summary>
        /// Gets a value indicating if this notification should be displayed on the screen.
        /// </summary>
        public bool NeedsDisplay { get; protected set; }

        /// <summary>
        /// Milliseconds, matching Duration: 3000 means the dismissal fires three seconds after
        /// display.
        /// </summary>
        protected const int DefaultNotificationDuration = 3000;

        public override string ToString()
        {
            return $"Title: '{Title}', Message: '{Message}', NeedsDisplay: '{NeedsDisplay}']";
        }

        /// <summary>
        /// Any non-Notification, including null, compares as smaller, so this instance sorts after
        /// it.
        /// </summary>
        public int CompareTo(object obj)
        {
            var other = obj as Notification;
            return other != null ? this.CompareTo(other) : 1;
        }
    }
}
