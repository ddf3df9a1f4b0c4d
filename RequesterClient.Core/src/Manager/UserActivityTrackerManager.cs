/*
 * Detects idleness with a one-shot timer. Each reported activity pushes the deadline one minute
 * ahead, and if the timer fires first, the state becomes Inactive. UserActivityChanged is raised
 * only on transitions into Active or Inactive. Stop resets the state to Undefined, so the first
 * report after a restart raises the event again.
 */
using System;
using System.Threading;
using SelmeVex.TeleService.RequesterClient.Core.Enums;
using SelmeVex.TeleService.RequesterClient.Core.Logger;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    public class UserActivityTrackerManager : IUserActivityTrackerManager
    {
        /// <summary>
        /// The idle threshold. The timer has no period and is re-armed by each TrackUserActive
        /// call.
        /// </summary>
        private readonly TimeSpan maxIdleTime = TimeSpan.FromMinutes(1);
        private readonly ILogger logger;
        private Timer idleTimer;

        public UsersActivityState LastTrackedUserState { get; private set; }

        public event EventHandler<UsersActivityState> UserActivityChanged;

        public UserActivityTrackerManager(ILogger logger)
        {
            this.logger = logger.Tag(nameof(StatusManager));
        }

        public void TrackUserActive()
        {
            if (idleTimer == null)
            {
                // Activity reported before Start or after Stop is ignored.
                return;
            }

            idleTimer.Change(maxIdleTime, Timeout.InfiniteTimeSpan);

            if (LastTrackedUserState == UsersActivityState.Active)
            {
                return;
            }

            LastTrackedUserState = UsersActivityState.Active;
            UserActivityChanged?.Invoke(this, UsersActivityState.Active);
            logger.Debug($"Activity to active");
        }

        public void Start()
        {
            if (idleTimer != null)
            {
                // Already started: the running timer and its deadline are kept.
                return;
            }

            // The callback runs on a thread-pool thread, so UserActivityChanged can be raised off
            // the caller's thread.
            idleTimer = new Timer(TimerElapsedHandler, null, maxIdleTime, Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            if (idleTimer == null)
            {
                return;
            }

            idleTimer.Dispose();
            idleTimer = null;
            LastTrackedUserState = UsersActivityState.Undefined;
        }

        public void ForceReset()
        {
            // used to reset last tracked user state when sending the status to server fails for example

            LastTrackedUserState = UsersActivityState.Undefined;
        }

        private void TimerElapsedHandler(Object state)
        {
            if (LastTrackedUserState == UsersActivityState.Inactive)
            {
                return;
            }

            LastTrackedUserState = UsersActivityState.Inactive;
            UserActivityChanged?.Invoke(this, UsersActivityState.Inactive);
            logger.Debug($"Activity to INACTIVE");
        }
    }
}
