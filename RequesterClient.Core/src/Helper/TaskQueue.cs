using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Logger;

namespace SelmeVex.TeleService.RequesterClient.Core.Helper
{
    /// <summary>
    /// Queue for FIFO task processing. Tasks are processed one after the other without overlaping each other.
    /// Methods used from the defined tasks are not guaranteed to run on the same thread.
    /// </summary>
    public class TaskQueue
    {
        private readonly ConcurrentQueue<TaskItem<string>> queue = new ConcurrentQueue<TaskItem<string>>();
        /// <summary>
        /// Current task, set once it's started.
        /// </summary>
        private TaskItem<string> currentTask;

        private readonly ILogger logger;
        private readonly bool allowDuplicates;

        public bool QueueHasAny => queue.Any();

        /// <summary>
        /// Points at the newest waiting item, then the running one, and falls back to a completed
        /// task when both are absent, so awaiting it never blocks on an idle queue.
        /// </summary>
        public Task LastTask => queue.LastOrDefault()?.Task ?? currentTask?.Task ?? Task.CompletedTask;

        /// <param name="allowDuplicates">
        /// Can be set to false to prevent enqueued tasks with the same tag from being executed more than once.
        /// </param>
        public TaskQueue(ILogger logger, bool allowDuplicates=true)
        {
            this.logger = logger;
            this.allowDuplicates = allowDuplicates;
        }

        /// <summary>
        /// Enqueues the task for execution and returns a task representing the enqueued task.
        /// </summary>
        /// <param name="task">Function to execute.</param>
        /// <param name="timeout">Maximum timeout for task execution, in milliseconds.</param>
        /// <param name="cancellationToken">Token to cancel the given task with.</param>
        /// <param name="callerName">Tag for identifying the task.</param>
        /// <returns>A Task, once the enqueued Task is complete.</returns>
        public Task Enqueue(Func<CancellationToken, Task> task, int timeout = 30000, CancellationToken cancellationToken = default(CancellationToken),
            [CallerMemberName] string callerName = null)
        {
            if (task == null)
            {
                return Task.CompletedTask;
            }
            // With duplicates disallowed, a second call from the same caller member returns the
            // pending item's task instead of queueing new work. Only items still waiting are
            // compared; a running task has left the queue, so the same tag can be queued again
            // behind it.
            var sameItem = allowDuplicates ? null : queue.ToArray().FirstOrDefault(t => t.Tag == callerName);
            if (sameItem != null)
            {
                logger?.Verbose($"❌ Skip enqueue task for '{callerName}' as there already exists an enqueued task with the same tag. Returning the existing task.");
                return sameItem.Task;
            }
            var item = new TaskItem<string>(task, callerName, timeout, logger, cancellationToken);
            queue.Enqueue(item);
            logger?.Verbose($"↓ Enqueued task {item.Tag}. Currently #{queue.Count} items in the queue.");
            // Starting the queue here means the first item runs right away when nothing is active;
            // otherwise it waits until the running task finishes.
            ProcessQueue();
            return item.Task;
        }

        /// <summary>
        /// Processes the current queue.
        /// If a task is running, immediately returns.
        /// </summary>
        private async void ProcessQueue()
        {
            // A running, unfinished task keeps the queue blocked; its own finally block calls this
            // method again, so the next item is picked up then.
            if (currentTask != null && !currentTask.Task.IsCompleted)
            {
                return;
            }

            if (!queue.TryDequeue(out currentTask))
            {
                return;
            }
            try
            {
                // Run is async void and returns at its first await; completion is only seen
                // through the completion source awaited below.
                currentTask.Run();
                // Faults and cancellations also surface here; they are swallowed so the finally
                // block keeps draining the queue.
                await currentTask.Task;
            }
            catch
            {
                //ignore
            }
            finally
            {
                // Recursing after each item moves the queue along one task at a time, which keeps
                // them in order with no overlap.
                ProcessQueue();
            }
        }

        /// <summary>
        /// An Item consisting of a task and tag.
        /// </summary>
        private class TaskItem<T>
        {
            private readonly ILogger logger;
            private readonly Func<CancellationToken, Task> workTask;
            private readonly TaskCompletionSource<bool> completionSource;
            private readonly int timeout;
            private CancellationTokenSource tokenSource;
            /// <summary>
            /// The task to enqueue.
            /// </summary>
            public Task Task => completionSource.Task;

            public T Tag { get; }

            public TaskItem(Func<CancellationToken, Task> workTask, T tag, int timeout, ILogger logger, CancellationToken customCancellationToken)
            {
                this.logger = logger;
                this.workTask = workTask;
                Tag = tag;
                this.timeout = timeout;
                completionSource = new TaskCompletionSource<bool>();
                tokenSource = new CancellationTokenSource();
                // This callback fires for the timeout and for an outside cancel alike, so the
                // message says timed out in both cases and the item ends canceled.
                tokenSource.Token.Register(() =>
                {
                    logger?.Verbose($"⬰ Timed-out running task {Tag}");
                    completionSource.TrySetCanceled();
                });
                // Add custom CancellationToken to this task if present
                if (customCancellationToken != CancellationToken.None)
                {
                    // Links the caller's token to the item's own source; it only takes effect
                    // while that source exists, because after Run it is disposed and set to null.
                    customCancellationToken.Register(() =>
                    {
                        tokenSource?.Cancel();
                    });
                }
            }

            public async void Run()
            {
                // An item canceled while still waiting is already complete and is skipped without
                // running its work.
                if (Task.IsCompleted)
                {
                    logger?.Verbose($"Task already ran to completion {Tag}");
                    return;
                }
                try
                {
                    logger?.Verbose($"→ Starting task {Tag}");
                    tokenSource.Token.ThrowIfCancellationRequested();
                    // The timeout clock starts only when the item begins to run, so time spent
                    // waiting in the queue does not count.
                    tokenSource.CancelAfter(timeout);
                    await workTask(tokenSource.Token);
                    logger?.Verbose($"← Finished enqueued task {Tag}");
                    completionSource.TrySetResult(true);
                }
                catch (OperationCanceledException )
                {
                    logger?.Verbose($"⬰ Canceled running task {Tag}");
                    completionSource.TrySetCanceled();
                }
                catch (Exception ex)
                {
                    logger?.Verbose($"⬺ Error running enqueued task {Tag}.\n{ex}");
                    completionSource.TrySetException(ex);
                }
                finally
                {
                    // Dropping the reference lets the linked outside-token callback see null
                    // instead of a disposed source.
                    tokenSource.Dispose();
                    tokenSource = null;
                }
            }
        }
    }
}
