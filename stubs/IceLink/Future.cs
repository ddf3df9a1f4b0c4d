// Stand-in for FM.IceLink's Future/Promise, delegate types and ManagedThread: continuations run on the thread pool; dispatched actions run in order on one worker.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FM.IceLink
{
    public delegate void Action0();
    public delegate void Action1<T>(T p);
    public delegate void Action2<T1, T2>(T1 p1, T2 p2);
    public delegate R Function1<T, R>(T p);

    public enum FutureState
    {
        Pending,
        Resolved,
        Rejected
    }

    /// <summary>
    /// A result that arrives later. Callbacks added with Then and Fail run on the thread pool once it
    /// is resolved or rejected; a rejection passes down a Then chain to the next Fail.
    /// </summary>
    public class Future<T>
    {
        private readonly object gate = new object();
        private List<Action> continuations = new List<Action>();

        public FutureState State { get; private set; }

        public T Result { get; private set; }

        public Exception Exception { get; private set; }

        protected bool Complete(FutureState state, T result, Exception exception)
        {
            List<Action> pending;
            lock (gate)
            {
                if (State != FutureState.Pending)
                {
                    return false;
                }
                Result = result;
                Exception = exception;
                State = state;
                pending = continuations;
                continuations = null;
                Monitor.PulseAll(gate);
            }
            foreach (var continuation in pending)
            {
                ThreadPool.QueueUserWorkItem(_ => continuation());
            }
            return true;
        }

        internal void OnComplete(Action continuation)
        {
            lock (gate)
            {
                if (State == FutureState.Pending)
                {
                    continuations.Add(continuation);
                    return;
                }
            }
            ThreadPool.QueueUserWorkItem(_ => continuation());
        }

        /// <summary>
        /// Runs the action with the result; the returned future resolves with the same result once the
        /// action has run, or rejects if this future or the action fails.
        /// </summary>
        public Future<T> Then(Action1<T> resolveAction)
        {
            var next = new Promise<T>();
            OnComplete(() =>
            {
                if (State == FutureState.Rejected)
                {
                    next.Reject(Exception);
                    return;
                }
                try
                {
                    resolveAction(Result);
                    next.Resolve(Result);
                }
                catch (Exception e)
                {
                    next.Reject(e);
                }
            });
            return next;
        }

        /// <summary>
        /// Chains the future that the function returns.
        /// </summary>
        public Future<R> Then<R>(Function1<T, Future<R>> resolveFunction)
        {
            var next = new Promise<R>();
            OnComplete(() =>
            {
                if (State == FutureState.Rejected)
                {
                    next.Reject(Exception);
                    return;
                }
                try
                {
                    var inner = resolveFunction(Result);
                    if (inner == null)
                    {
                        next.Resolve(default(R));
                        return;
                    }
                    inner.OnComplete(() =>
                    {
                        if (inner.State == FutureState.Rejected)
                        {
                            next.Reject(inner.Exception);
                        }
                        else
                        {
                            next.Resolve(inner.Result);
                        }
                    });
                }
                catch (Exception e)
                {
                    next.Reject(e);
                }
            });
            return next;
        }

        /// <summary>
        /// Runs the action with the exception on rejection; the returned future ends as this one does.
        /// </summary>
        public Future<T> Fail(Action1<Exception> rejectAction)
        {
            var next = new Promise<T>();
            OnComplete(() =>
            {
                if (State == FutureState.Resolved)
                {
                    next.Resolve(Result);
                    return;
                }
                try
                {
                    rejectAction(Exception);
                }
                catch (Exception e)
                {
                    Log.Error("FM.IceLink.Future", "Fail callback threw.", e);
                }
                next.Reject(Exception);
            });
            return next;
        }

        public Task<T> AsTask()
        {
            var source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            OnComplete(() =>
            {
                if (State == FutureState.Rejected)
                {
                    source.TrySetException(Exception);
                }
                else
                {
                    source.TrySetResult(Result);
                }
            });
            return source.Task;
        }

        /// <summary>
        /// Blocks until the future completes; throws the rejection's exception.
        /// </summary>
        public T WaitForResult()
        {
            lock (gate)
            {
                while (State == FutureState.Pending)
                {
                    Monitor.Wait(gate);
                }
            }
            if (State == FutureState.Rejected)
            {
                throw Exception;
            }
            return Result;
        }
    }

    public class Promise<T> : Future<T>
    {
        public bool Resolve(T result)
        {
            return Complete(FutureState.Resolved, result, null);
        }

        public bool Reject(Exception exception)
        {
            return Complete(FutureState.Rejected, default(T), exception ?? new Exception("Rejected."));
        }

        internal static Future<T> ResolveNow(T result)
        {
            var promise = new Promise<T>();
            promise.Resolve(result);
            return promise;
        }

        internal static Future<T> RejectNow(Exception exception)
        {
            var promise = new Promise<T>();
            promise.Reject(exception);
            return promise;
        }
    }

    public static class ManagedThread
    {
        private static readonly System.Collections.Concurrent.BlockingCollection<Action0> Queue = StartWorker();

        /// <summary>
        /// Runs the action on a background worker, after the actions dispatched before it.
        /// </summary>
        public static void Dispatch(Action0 action)
        {
            Queue.Add(action);
        }

        private static System.Collections.Concurrent.BlockingCollection<Action0> StartWorker()
        {
            var queue = new System.Collections.Concurrent.BlockingCollection<Action0>();
            new Thread(() =>
            {
                foreach (var action in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        Log.Error("FM.IceLink.ManagedThread", "A dispatched action threw.", e);
                    }
                }
            }) { IsBackground = true, Name = "FM.IceLink dispatch" }.Start();
            return queue;
        }
    }
}
