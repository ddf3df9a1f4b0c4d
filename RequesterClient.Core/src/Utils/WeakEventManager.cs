/*
 * Keeps event subscriptions per event name as a weak reference to the handler's target plus its
 * MethodInfo, so subscribing does not keep the subscriber alive. Every add overload funnels into
 * BuildEventHandler and every remove overload into RemoveEventHandlerImpl, all serialized on
 * syncRoot. RaiseEvent snapshots the live targets under the lock and prunes collected ones. It
 * then invokes the handlers by reflection outside the lock, optionally through the static
 * MainThreadInvoker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SelmeVex.TeleService.RequesterClient.Core.Utils
{
    public class WeakEventManager
    {
        private readonly object syncRoot = new object();
        /// <summary>
        /// No duplicate check is made, so a handler added twice is invoked twice per raise.
        /// </summary>
        private readonly Dictionary<string, List<Tuple<WeakReference, MethodInfo>>> eventHandlers = new Dictionary<string, List<Tuple<WeakReference, MethodInfo>>>();

        /// <summary>
        /// Shared by all instances; while it is null, handlers run on the raising thread even when
        /// main-thread invocation is requested.
        /// </summary>
        public static Action<Action> MainThreadInvoker { get; set; }

        public WeakEventManager() { }

        public void AddEventHandler<TEventArgs>(string eventName, EventHandler<TEventArgs> value)
        {
            BuildEventHandler(eventName, value.Target, value.GetMethodInfo());
        }

        public void AddEventHandler(string eventName, EventHandler value)
        {
            BuildEventHandler(eventName, value.Target, value.GetMethodInfo());
        }

        /// <summary>
        /// Called from an event's add accessor, CallerMemberName supplies the event name.
        /// </summary>
        public void AddEventHandler(EventHandler value, [CallerMemberName] string eventName = null)
        {
            // Inside an event's add accessor, the caller member name is the event's own name, so
            // handlers register under that name.
            AddEventHandler(eventName, value);
        }

        public void AddEventHandler(string eventName, PropertyChangedEventHandler value)
        {
            BuildEventHandler(eventName, value.Target, value.GetMethodInfo());
        }

        public void AddEventHandler(string eventName, System.Collections.Specialized.NotifyCollectionChangedEventHandler value)
        {
            BuildEventHandler(eventName, value.Target, value.GetMethodInfo());
        }

        public void RaiseEvent(object sender, object args, string eventName, bool forceInvokeHandlersOnMainThread = true)
        {
            var messagesToInvoke = new List<Tuple<object, MethodInfo>>();

            lock (syncRoot)
            {
                // An event name with no registrations raises nothing.
                if (eventHandlers.TryGetValue(eventName, out var handlers))
                {
                    // Iterating over a copy lets dead entries be removed from the list in the same
                    // loop.
                    foreach (var handler in handlers.ToList())
                    {
                        // Target is read once into a local, which holds a strong reference so the
                        // object cannot be collected between the check and the invoke.
                        var target = handler.Item1.Target;
                        if (!handler.Item1.IsAlive || target == null)
                        {
                            handlers.Remove(handler);
                            continue;
                        }

                        messagesToInvoke.Add(Tuple.Create(target, handler.Item2));
                    }
                }
            }

            // Handlers are invoked outside the lock, so a handler may add or remove subscriptions
            // without deadlocking.
            if (forceInvokeHandlersOnMainThread && MainThreadInvoker != null)
            {
                foreach (var tuple in messagesToInvoke)
                {
                    // Each handler is handed to the invoker separately, so when it runs relative
                    // to the raise depends on the invoker.
                    MainThreadInvoker.Invoke(() => tuple.Item2.Invoke(tuple.Item1, new[] { sender, args }));
                }
            }
            else
            {
                foreach (var tuple in messagesToInvoke)
                {
                    // MethodInfo.Invoke wraps any exception a handler throws in
                    // TargetInvocationException, and that exception stops the remaining handlers.
                    tuple.Item2.Invoke(tuple.Item1, new[] { sender, args });
                }
            }
        }

        public void RemoveEventHandler<TEventArgs>(string eventName, EventHandler<TEventArgs> value)
        {
            RemoveEventHandlerImpl(eventName, value.Target, value.GetMethodInfo());
        }

        public void RemoveEventHandler(string eventName, System.Collections.Specialized.NotifyCollectionChangedEventHandler value)
        {
            RemoveEventHandlerImpl(eventName, value.Target, value.GetMethodInfo());
        }

        public void RemoveEventHandler(string eventName, EventHandler value)
        {
            RemoveEventHandlerImpl(eventName, value.Target, value.GetMethodInfo());
        }

        public void RemoveEventHandler(EventHandler value, [CallerMemberName] string eventName = null)
        {
            RemoveEventHandler(eventName, value);
        }

        public void RemoveEventHandler(string eventName, PropertyChangedEventHandler value)
        {
            RemoveEventHandlerImpl(eventName, value.Target, value.GetMethodInfo());
        }

        /// <summary>
        /// Drops every handler registered under the name, whatever its target.
        /// </summary>
        public void RemoveEventHandlers(string eventName)
        {
            lock (syncRoot)
            {
                if (eventHandlers.ContainsKey(eventName))
                    eventHandlers.Remove(eventName);
            }
        }

        private void BuildEventHandler(string eventName, object handlerTarget, MethodInfo methodInfo)
        {
            lock (syncRoot)
            {
                if (!eventHandlers.TryGetValue(eventName, out var handlers))
                {
                    handlers = new List<Tuple<WeakReference, MethodInfo>>();
                    // The list for a name is created on first subscription and is never removed
                    // when it becomes empty.
                    eventHandlers.Add(eventName, handlers);
                }

                handlers.Add(Tuple.Create(new WeakReference(handlerTarget), methodInfo));
            }
        }

        private void RemoveEventHandlerImpl(string eventName, object handlerTarget, MemberInfo methodInfo)
        {
            lock (syncRoot)
            {
                if (eventHandlers.TryGetValue(eventName, out var handlers))
                {
                    // Entries match on the same target reference and method name only. All
                    // duplicates, and any same-named overload on that target, are removed
                    // together.
                    foreach (var handler in handlers.Where(t => t.Item1.Target == handlerTarget && t.Item2.Name == methodInfo.Name).ToList())
                        handlers.Remove(handler);
                }
            }
        }
    }
}
