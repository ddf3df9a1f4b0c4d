// Stand-in for Mono.Android's Android.OS: Bundle as a dictionary, Looper/Handler as single-thread queues (the main one driven by the device runner), power and vibration with state.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;

namespace Android.OS
{
    /// <summary>
    /// Imitates Android.OS with plain .NET parts: Bundle over a dictionary, Looper as a locked list
    /// of timed actions that a thread drains with RunPending or Loop, Handler and HandlerThread
    /// feeding those queues, and power and vibration state kept in fields.
    /// </summary>
    public interface IParcelable : Android.Runtime.IJavaObject
    {
    }

    public class Bundle : Java.Lang.Object, IParcelable
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Bundle()
        {
        }

        public Bundle(Bundle b)
        {
            PutAll(b);
        }

        public bool ContainsKey(string key) => values.ContainsKey(key);

        public object Get(string key) => values.TryGetValue(key, out var value) ? value : null;

        public string GetString(string key) => Get(key) as string;

        public long GetLong(string key) => Get(key) is long value ? value : 0L;

        public void PutString(string key, string value) => values[key] = value;

        public void PutLong(string key, long value) => values[key] = value;

        public void PutAll(Bundle bundle)
        {
            foreach (var pair in bundle.values)
            {
                values[pair.Key] = pair.Value;
            }
        }

        internal void PutValue(string key, object value) => values[key] = value;

        public override string ToString() => "Bundle[{" + string.Join(", ", values.Select(p => p.Key + "=" + p.Value)) + "}]";
    }

    public enum BuildVersionCodes
    {
        M = 23,
        N = 24,
        O = 26,
        P = 28,
        Q = 29
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// The device setting sdk (default 29, Android 10).
            /// </summary>
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)DeviceHost.GetIntSetting("sdk", 29);
        }
    }

    public static class SystemClock
    {
        /// <summary>
        /// Both clocks read this one stopwatch, so they are equal and start near zero when the
        /// class is first used, unlike Android, where they count from boot and uptime stops in deep
        /// sleep.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static long ElapsedRealtime() => Clock.ElapsedMilliseconds;

        public static long UptimeMillis() => Clock.ElapsedMilliseconds;
    }

    /// <summary>
    /// A message queue run by one thread. <see cref="MainLooper"/> is the UI thread's: the device runner calls
    /// <see cref="RunPending"/> (or <see cref="Loop"/>) on the thread it uses as UI thread.
    /// </summary>
    public class Looper : Java.Lang.Object
    {
        [ThreadStatic]
        private static Looper threadLooper;

        private readonly List<(long Due, long Seq, Action Action)> queue = new List<(long, long, Action)>();
        private long sequence;
        private bool quitting;

        public static Looper MainLooper { get; } = new Looper();

        /// <summary>
        /// The thread that runs this queue: the last one that called Loop or RunPending (or Prepare).
        /// </summary>
        public Thread Thread { get; private set; }

        public bool IsCurrentThread => Thread == Thread.CurrentThread;

        public static Looper MyLooper() => threadLooper;

        public static void Prepare()
        {
            // Calling Prepare again just replaces the thread's looper; Android throws when a
            // thread already has one.
            threadLooper = new Looper { Thread = Thread.CurrentThread };
        }

        /// <summary>
        /// Makes the calling thread the main looper's (UI) thread.
        /// </summary>
        public static void PrepareMainLooper()
        {
            MainLooper.Thread = Thread.CurrentThread;
            threadLooper = MainLooper;
        }

        public static void Loop() => (threadLooper ?? MainLooper).LoopUntilQuit();

        public void Post(Action action, long delayMillis = 0)
        {
            lock (queue)
            {
                queue.Add((SystemClock.UptimeMillis() + Math.Max(0, delayMillis), sequence++, action));
                Monitor.PulseAll(queue);
            }
        }

        /// <summary>
        /// Runs the messages that are due now on the calling thread (which becomes this looper's thread);
        /// returns how many ran.
        /// </summary>
        public int RunPending()
        {
            Thread = Thread.CurrentThread;
            threadLooper ??= this;
            var count = 0;
            while (TryTake(0, out var action))
            {
                action();
                count++;
            }

            return count;
        }

        /// <summary>
        /// Milliseconds until the next message is due (0 if one is due, -1 if the queue is empty).
        /// </summary>
        public long NextDueIn()
        {
            lock (queue)
            {
                return queue.Count == 0 ? -1 : Math.Max(0, queue.Min(m => m.Due) - SystemClock.UptimeMillis());
            }
        }

        /// <summary>
        /// The loop here ends only once the queue is empty, so delayed messages still run;
        /// Android's QuitSafely drops messages that are not yet due.
        /// </summary>
        public void QuitSafely()
        {
            lock (queue)
            {
                quitting = true;
                Monitor.PulseAll(queue);
            }
        }

        private void LoopUntilQuit()
        {
            Thread = Thread.CurrentThread;
            while (true)
            {
                lock (queue)
                {
                    if (quitting && queue.Count == 0)
                    {
                        return;
                    }
                }

                if (TryTake(100, out var action))
                {
                    action();
                }
            }
        }

        private bool TryTake(int waitMillis, out Action action)
        {
            lock (queue)
            {
                var now = SystemClock.UptimeMillis();
                if (queue.Count > 0)
                {
                    var next = queue.OrderBy(m => m.Due).ThenBy(m => m.Seq).First();
                    if (next.Due <= now)
                    {
                        queue.Remove(next);
                        action = next.Action;
                        return true;
                    }

                    waitMillis = (int)Math.Min(waitMillis, next.Due - now);
                }

                if (waitMillis > 0 && !quitting)
                {
                    Monitor.Wait(queue, waitMillis);
                }

                action = null;
                return false;
            }
        }
    }

    public class Handler : Java.Lang.Object
    {
        public Handler(Looper looper)
        {
            Looper = looper;
        }

        public Looper Looper { get; }

        public bool Post(Action action)
        {
            Looper.Post(action);
            return true;
        }
    }

    public class HandlerThread : Java.Lang.Thread
    {
        private readonly ManualResetEventSlim prepared = new ManualResetEventSlim();
        private Looper looper;

        public HandlerThread(string name) : base(name)
        {
        }

        /// <summary>
        /// The thread's looper; waits until the thread has started it.
        /// </summary>
        public Looper Looper
        {
            // Before the thread is started this blocks for good, where Android returns null.
            get
            {
                prepared.Wait();
                return looper;
            }
        }

        public override void Run()
        {
            Looper.Prepare();
            looper = Looper.MyLooper();
            prepared.Set();
            Looper.Loop();
        }

        public bool QuitSafely()
        {
            Looper.QuitSafely();
            return true;
        }
    }

    [Flags]
    public enum WakeLockFlags
    {
        Partial = 0x1,
        ScreenDim = 0x6,
        ScreenBright = 0xa,
        Full = 0x1a,
        AcquireCausesWakeup = 0x10000000
    }

    /// <summary>
    /// The screen is on (interactive) unless the device setting screen.on is false.
    /// </summary>
    public class PowerManager : Java.Lang.Object
    {
        public static PowerManager FromContext(Context context) => (PowerManager)context.GetSystemService(Context.PowerService);

        public bool IsInteractive => DeviceHost.GetSetting("screen.on", "true") != "false";

        public WakeLock NewWakeLock(WakeLockFlags flags, string tag) => new WakeLock(flags, tag);

        public class WakeLock : Java.Lang.Object
        {
            private DateTime? heldUntil;

            internal WakeLock(WakeLockFlags flags, string tag)
            {
                Flags = flags;
                Tag = tag;
            }

            public WakeLockFlags Flags { get; }

            public string Tag { get; }

            public bool IsHeld => heldUntil > DateTime.UtcNow;

            /// <summary>
            /// A single expiry stands in for the lock, so repeated Acquire calls need only one
            /// Release, unlike Android's reference-counted WakeLock.
            /// </summary>
            public void Acquire() => heldUntil = DateTime.MaxValue;

            public void Acquire(long timeout) => heldUntil = DateTime.UtcNow.AddMilliseconds(timeout);

            public void Release() => heldUntil = null;
        }
    }

    public class VibrationEffect : Java.Lang.Object
    {
        public const int DefaultAmplitude = -1;

        private VibrationEffect(long[] timings, int repeat)
        {
            Timings = timings;
            Repeat = repeat;
        }

        public long[] Timings { get; }

        public int Repeat { get; }

        public static VibrationEffect CreateOneShot(long milliseconds, int amplitude) => new VibrationEffect(new[] { 0, milliseconds }, -1);

        public static VibrationEffect CreateWaveform(long[] timings, int repeat) => new VibrationEffect(timings, repeat);
    }

    /// <summary>
    /// Records the last vibration; the runner can show <see cref="IsVibrating"/>.
    /// </summary>
    public class Vibrator : Java.Lang.Object
    {
        public static Vibrator FromContext(Context context) => (Vibrator)context.GetSystemService(Context.VibratorService);

        public bool HasVibrator => true;

        public bool IsVibrating { get; private set; }

        public VibrationEffect LastEffect { get; private set; }

        public void Vibrate(long milliseconds) => Vibrate(VibrationEffect.CreateOneShot(milliseconds, VibrationEffect.DefaultAmplitude));

        public void Vibrate(long[] pattern, int repeat) => Vibrate(VibrationEffect.CreateWaveform(pattern, repeat));

        public void Vibrate(VibrationEffect effect)
        {
            LastEffect = effect;
            // Only a repeating waveform counts as vibrating: CreateOneShot(500, ...) gives timings
            // {0, 500} with repeat -1, so IsVibrating stays false.
            IsVibrating = effect.Repeat >= 0;
        }

        public void Cancel() => IsVibrating = false;
    }
}
