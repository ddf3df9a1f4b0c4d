// The device stand-in's activity manager: one task's back stack, intents resolved as Android does from the [Activity] and [IntentFilter] attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Device
{
    internal sealed class Activities
    {
        /// <summary>
        /// One list stands for a single task. The NewTask flag and the SingleInstance mode open no
        /// separate task here, unlike Android, where a SingleInstance activity sits alone in a task
        /// of its own.
        /// </summary>
        private readonly List<Activity> stack = new List<Activity>();
        private readonly IReadOnlyList<Type> types;
        private readonly Type launcher;

        public Activities(IReadOnlyList<Type> types, Type launcher)
        {
            this.types = types;
            this.launcher = launcher;
        }

        public Activity Top => stack.LastOrDefault();

        public bool InBackground { get; private set; }

        public Intent LauncherIntent() => new Intent("android.intent.action.MAIN") { ComponentType = launcher }.AddFlags(ActivityFlags.NewTask);

        /// <summary>
        /// What a tapped link does: VIEW of the uri, for the activity whose intent filter takes its scheme.
        /// </summary>
        public Intent ViewIntent(string uri) =>
            new Intent(Intent.ActionView).SetData(Android.Net.Uri.Parse(uri)).AddFlags(ActivityFlags.NewTask);

        /// <summary>
        /// startActivity: the activity is made after the caller's current callback returns.
        /// </summary>
        public void Start(Intent intent) => Looper.MainLooper.Post(() => Launch(intent));

        public void Background()
        {
            var top = Top;
            if (top == null || InBackground)
            {
                return;
            }

            InBackground = true;
            Pause(top);
            top.PerformStop();
        }

        public void Foreground()
        {
            if (Top == null)
            {
                InBackground = false;
                Launch(LauncherIntent());
                return;
            }

            if (!InBackground)
            {
                return;
            }

            InBackground = false;
            Show(Top);
        }

        /// <summary>
        /// Activity.Finish: the activity leaves the stack; the one beneath comes back if it was on top.
        /// </summary>
        public void Finished(Activity activity)
        {
            var index = stack.IndexOf(activity);
            if (index < 0)
            {
                return;
            }

            var wasTop = activity == Top;
            Pause(activity);
            stack.RemoveAt(index);
            if (wasTop && Top != null && !InBackground)
            {
                Show(Top);
            }

            Destroy(activity);
            if (stack.Count == 0)
            {
                Program.Say("* home screen (the app has no activity left)");
            }
        }

        private void Launch(Intent intent)
        {
            var type = intent.ComponentType ?? Resolve(intent);
            if (type == null)
            {
                Program.Say($"* intent for another app: act={intent.Action} dat={intent.Data} type={intent.Type}");
                return;
            }

            var attribute = type.GetCustomAttribute<ActivityAttribute>();
            var existing = stack.LastOrDefault(a => a.GetType() == type && !a.IsFinishing);
            // An intent with ClearTop reuses the existing activity through its new-intent
            // callback. Android does that only with SingleTop or a non-standard launch mode;
            // otherwise it finishes that activity and creates a new one.
            var reuse = existing != null &&
                (attribute?.LaunchMode == LaunchMode.SingleTask || attribute?.LaunchMode == LaunchMode.SingleInstance ||
                 intent.Flags.HasFlag(ActivityFlags.ClearTop) ||
                 ((attribute?.LaunchMode == LaunchMode.SingleTop || intent.Flags.HasFlag(ActivityFlags.SingleTop)) && existing == Top));
            var previous = Top;
            if (reuse)
            {
                Program.Say("* new intent: " + type.Name + (intent.Data != null ? " " + intent.Data : string.Empty));
                if (previous != null && !InBackground)
                {
                    Pause(previous);
                }

                foreach (var above in stack.Skip(stack.IndexOf(existing) + 1).Reverse().ToList())
                {
                    stack.Remove(above);
                    Destroy(above);
                }

                existing.PerformNewIntent(intent);
                InBackground = false;
                Show(existing);
                return;
            }

            if (previous != null && !InBackground)
            {
                Pause(previous);
            }

            Program.Say("* start activity: " + type.Name + (intent.Data != null ? " " + intent.Data : string.Empty));
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            stack.Add(activity);
            InBackground = false;
            activity.PerformCreate(null);
            if (activity.IsFinishing)
            {
                return;
            }

            activity.PerformStart();
            activity.PerformResume();
            if (previous != null && !previous.IsFinishing)
            {
                if (previous.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
                {
                    stack.Remove(previous);
                    Destroy(previous);
                }
                else if (previous.LifecycleState == "Paused")
                {
                    previous.PerformStop();
                }
            }
        }

        /// <summary>
        /// An implicit intent: the app's activity with an intent filter for its action (and the data's scheme and host).
        /// </summary>
        private Type Resolve(Intent intent)
        {
            // Only this app's activity types are searched, and the first match wins. Categories
            // are not compared, whereas Android requires the DEFAULT category for an implicit
            // startActivity and offers a chooser when several activities match.
            return types.FirstOrDefault(t => !t.IsAbstract && t.GetCustomAttribute<ActivityAttribute>() != null &&
                t.GetCustomAttributes<IntentFilterAttribute>().Any(f =>
                    f.Actions.Contains(intent.Action) &&
                    (f.DataScheme == null || string.Equals(f.DataScheme, intent.Data?.Scheme, StringComparison.OrdinalIgnoreCase)) &&
                    (f.DataHost == null || (System.Uri.TryCreate(intent.Data?.ToString(), UriKind.Absolute, out var uri) &&
                        string.Equals(f.DataHost, uri.Host, StringComparison.OrdinalIgnoreCase)))));
        }

        private static void Pause(Activity activity)
        {
            if (activity.LifecycleState == "Resumed")
            {
                activity.PerformPause();
            }
        }

        private static void Show(Activity activity)
        {
            if (activity.LifecycleState == "Stopped" || activity.LifecycleState == "Created")
            {
                activity.PerformStart();
            }

            if (activity.LifecycleState != "Resumed")
            {
                activity.PerformResume();
            }
        }

        private static void Destroy(Activity activity)
        {
            Pause(activity);
            if (activity.LifecycleState == "Paused" || activity.LifecycleState == "Started")
            {
                activity.PerformStop();
            }

            if (activity.LifecycleState != "Destroyed")
            {
                activity.PerformDestroy();
            }
        }
    }
}
