/*
 * Declares one method taking a task factory, to enqueue or run it.
 */
using System;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Helper
{
    public interface ITaskHelper
    {
        Task EnqueueOrRunTask(Func<Task> task);
    }
}
