/*
 * Runs a callback with one fixed argument on a System.Threading.Timer, first after the due time
 * and then once each period. Ticks are skipped while the inherited Stopped flag is set.
 */
using System;
using System.Threading;

namespace SelmeVex.TeleService.RequesterClient.Core.Common
{
    public class GenericTimer<T> : Timer
    {
        public GenericTimer(Action<T> callback, T paramter, int millisecondsDueTime, int millisecondsPeriod)
        {
            InternalTimer = new System.Threading.Timer(state =>
            {
                if (Stopped)
                {
                    return;
                }

                callback.Invoke(paramter);
            }, null, millisecondsDueTime, millisecondsPeriod);
        }
    }
}
