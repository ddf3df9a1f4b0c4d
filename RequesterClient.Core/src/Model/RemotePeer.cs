/*
 * Holds the observable state of one other participant in a session: connection state, moderator
 * role, AR tracking, view permission and profile. It also runs an optional one-shot timeout timer.
 * IsArActive is computed from State and ArTrackingState, so both of those setters raise its change
 * notification. TryStartTimer and TryStopTimer share the single timer field: at most one timer
 * exists at a time, and it has to be stopped before another can be started.
 */
using System;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Core.Model
{
    public class RemotePeer : SafeObservableObject
    {
        private RemotePeerState state;
        private bool isModerator;
        private Timer timer;
        private bool hasMainViewPermission;
        private bool isGlass;
        private ArTrackingState arTrackingState;

        public RemotePeer(string color = "#FFFFFF")
        {
            Color = color;
        }

        public RemotePeerState State
        {
            get { return state; }
            set
            {
                Set(ref state, value);
                RaisePropertyChanged(nameof(IsArActive));
            }
        }

        /// <summary>
        /// No backing field, so nothing notifies for this property unless State or ArTrackingState
        /// changes. It is true only while the peer is Connected and tracking.
        /// </summary>
        public bool IsArActive
        {
            get
            {
                return (State == RemotePeerState.Connected) && (ArTrackingState == ArTrackingState.Tracking);
            }
        }

        public bool IsModerator
        {
            get { return isModerator; }
            set { Set(ref isModerator, value); }
        }

        public ArTrackingState ArTrackingState
        {
            get { return arTrackingState; }
            set
            {
                Set(ref arTrackingState, value);
                RaisePropertyChanged(nameof(IsArActive));
            }
        }

        public ProfileModel Profile { get; set; }

        public string Color { get; }

        internal event EventHandler TimerEnded;

        public bool IsTimerRunning => timer != null;

        public bool HasMainViewPermission
        {
            get { return hasMainViewPermission; }
            set { Set(ref hasMainViewPermission, value); }
        }

        public bool IsGlass
        {
            get { return isGlass; }
            set { Set(ref isGlass, value); }
        }

        public int CallVersion { get; set; }

        /// <summary>
        /// Returns false without touching the running timer if one already exists. The callback
        /// first passes this peer to the caller's handler and then raises TimerEnded. The callback
        /// does not clear the field, so IsTimerRunning stays true after it fires until TryStopTimer
        /// is called.
        /// </summary>
        public bool TryStartTimer(Action<RemotePeer> onPeerTimedOut, int timeoutMilliseconds)
        {
            if (timer != null)
                return false;

            timer = new Timer(() =>
            {
                onPeerTimedOut(this);
                TimerEnded?.Invoke(this, EventArgs.Empty);
            }, timeoutMilliseconds);

            return true;
        }

        /// <summary>
        /// Returns false when no timer exists. Otherwise it disposes the timer and clears the
        /// field, which allows TryStartTimer to succeed again.
        /// </summary>
        public bool TryStopTimer()
        {
            if (timer == null)
                return false;

            timer.Dispose();
            timer = null;

            return true;
        }
    }
}
