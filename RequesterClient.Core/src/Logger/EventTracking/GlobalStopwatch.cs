/*
 * One shared stopwatch for the whole app; nothing here starts or resets it.
 */
using System.Diagnostics;

namespace SelmeVex.TeleService.RequesterClient.Core.Logger.EventTracking
{
    public static class GlobalStopwatch
    {
		public static readonly Stopwatch Instance = new Stopwatch();
    }
}
