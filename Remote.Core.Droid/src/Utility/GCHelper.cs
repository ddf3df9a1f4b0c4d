using System;
using Android.Runtime;
using Java.Lang;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Logger;

namespace Remote.Core.Droid.Utility
{
    public static class GCHelper
    {
        private const int GcLoopTime = 100;

        // Purpose of timer is to not initialize mmanager on every post delegate
        // and dispose if its not needed because otherwise we are hitting quota limit
        private static Timer timer;

        private static readonly object TimerLock = new object();

        /// <summary>
        /// Starts memory management.
        /// </summary>
        public static void Start()
        {
            // The lock keeps concurrent Start calls from creating a second timer that would never
            // be disposed.
            lock (TimerLock)
            {
                if (timer != null)
                {
                    return;
                }

                // The first tick comes after GcLoopTime and then repeats at the same interval, so
                // checks run in the background until Stop.
                timer = new Timer(PerformMemoryCheck, GcLoopTime, GcLoopTime);
            }
        }

        /// <summary>
        /// Stops memory management.
        /// </summary>
        public static void Stop()
        {
            lock (TimerLock)
            {
                if (timer == null)
                {
                    return;
                }

                // Disposing under the same lock keeps a Start racing with Stop from seeing a timer
                // that is half torn down.
                timer.Dispose();
                timer = null;
            }
        }

        /// <summary>
        /// Performs the memory check.
        /// </summary>
        private static void PerformMemoryCheck()
        {
            var runtime = Runtime.GetRuntime();
            long used = runtime.TotalMemory() - runtime.FreeMemory();
            var alloc = runtime.MaxMemory();
            // Usage is measured against the heap ceiling, not the current heap size. For example,
            // 300 MB used of a 512 MB maximum gives about 58.6, which takes the optimized branch.
            var percentage = (double)used / alloc * 100;

            // Above 80 percent, a full blocking collection runs and finalizers are drained so the
            // memory they hold is released before the next tick.
            if (percentage > 80)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                return;
            }

            if (percentage > 50)
            {
                // Between 50 and 80 percent, the collection is non-blocking and non-compacting, so
                // the runtime may skip it if it judges it not worthwhile.
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized, false, false);
            }
        }
    }
}
