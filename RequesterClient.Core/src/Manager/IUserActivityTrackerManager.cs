/*
 * Declares starting, stopping and resetting activity tracking and reporting activity;
 * UserActivityChanged carries a UsersActivityState, and LastTrackedUserState holds the latest one.
 */
using SelmeVex.TeleService.RequesterClient.Core.Enums;
using System;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    public interface IUserActivityTrackerManager
    {
        void Start();
        void Stop();

        void ForceReset();
        
        void TrackUserActive();
        event EventHandler<UsersActivityState> UserActivityChanged;

        UsersActivityState LastTrackedUserState { get; }
    }
}
