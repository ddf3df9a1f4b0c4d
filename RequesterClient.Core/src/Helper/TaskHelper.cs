/*
 * Serializes asynchronous work so that at most one delegate runs at a time, with at most one
 * request waiting behind it. A newer request replaces the waiting one, whose task then completes
 * without running. Each request is paired with a TaskCompletionSource, so each caller awaits
 * completion of its own delegate.
 */
using System;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Logger;

namespace SelmeVex.TeleService.RequesterClient.Core.Helper
{
    public class TaskHelper : ITaskHelper
    {
        private readonly bool showDebugOutput;

        private Tuple<Func<Task>, TaskCompletionSource<int>> currentTask;
        private Tuple<Func<Task>, TaskCompletionSource<int>> pendingTask;

        public TaskHelper(bool showDebugOutput = true)
        {
            this.showDebugOutput = showDebugOutput;
        }

        public Task EnqueueOrRunTask(Func<Task> task)
        {
            if (task == null)
            {
                // A null delegate yields an already completed task.
                return Task.FromResult(0);
            }

            var _task = new Tuple<Func<Task>, TaskCompletionSource<int>>(task, new TaskCompletionSource<int>());

            EnqueueOrRunTask(_task);

            return _task.Item2.Task;
        }

        private async void EnqueueOrRunTask(Tuple<Func<Task>, TaskCompletionSource<int>> task)
        {
            if (task == null)
            {
                return;
            }

            if (currentTask != null && !currentTask.Item2.Task.IsCompleted)
            {
                if (pendingTask != null)
                {
                    // The replaced request is completed as a success, although its delegate never
                    // runs.
                    pendingTask?.Item2.TrySetResult(0);
                }

                pendingTask = task;

                return;
            }

            currentTask = task;

            try
            {
                await task.Item1();

                task.Item2.TrySetResult(0);
            }
            catch (Exception taskException)
            {
                task.Item2.TrySetException(taskException);
            }

            // Take the waiting request and clear the field before recursing. A null request simply
            // returns, which ends the chain.
            var _pendingTack = pendingTask;

            pendingTask = null;
            EnqueueOrRunTask(_pendingTack);
        }
    }
}
