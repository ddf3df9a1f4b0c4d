/*
 * Extension that cancels and then disposes a CancellationTokenSource in one call, reporting
 * through its bool result whether both steps finished without throwing.
 */
using System;
using System.Threading;

namespace SelmeVex.TeleService.RequesterClient.Core.Extensions
{
    public static class CancellationTokenSourceExtensions
    {
        /// <summary>
        /// Safely cancels the token source and disposes it.
        /// </summary>
        public static bool TryDispose(this CancellationTokenSource cts)
        {
            try
            {
                // A null source skips both calls and still returns true.
                cts?.Cancel();
                cts?.Dispose();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                cts = null;
            }
        }
    }
}
