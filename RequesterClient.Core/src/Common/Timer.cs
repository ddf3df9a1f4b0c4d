using System;
using System.Threading;

namespace SelmeVex.TeleService.RequesterClient.Core.Common
{
    /// <summary>
    /// Timer over System.Threading.Timer whose callback runs on a thread-pool thread. Dispose stops
    /// it; a tick that is already due when Dispose runs is skipped through Stopped.
    /// </summary>
    public class Timer : IDisposable
    {
        private volatile bool stopped;

        /// <summary>
        /// For subclasses that create InternalTimer themselves.
        /// </summary>
        protected Timer()
        {
        }

        /// <summary>
        /// Runs the callback once after the delay.
        /// </summary>
        public Timer(Action callback, int millisecondsDelay)
            : this(callback, millisecondsDelay, Timeout.Infinite)
        {
        }

        /// <summary>
        /// Runs the callback after the due time and then every period until disposed.
        /// </summary>
        public Timer(Action callback, int millisecondsDueTime, int millisecondsPeriod)
        {
            InternalTimer = new System.Threading.Timer(state =>
            {
                if (Stopped)
                {
                    return;
                }

                callback.Invoke();
            }, null, millisecondsDueTime, millisecondsPeriod);
        }

        protected System.Threading.Timer InternalTimer { get; set; }

        public bool Stopped => stopped;

        public void Dispose()
        {
            stopped = true;
            InternalTimer?.Dispose();
            InternalTimer = null;
        }
    }
}
