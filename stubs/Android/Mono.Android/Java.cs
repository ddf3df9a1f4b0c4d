// Stand-in for Mono.Android's Java.Lang, Java.IO, Java.Util(.Concurrent), Java.Nio and Java.Interop bindings: plain .NET objects.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Android.Runtime;

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2
    }

    public interface IJavaObject : IDisposable
    {
        IntPtr Handle { get; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;

        public bool Conditional;
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor | AttributeTargets.Field)]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public static class Extensions
    {
        /// <summary>
        /// A plain .NET cast, which throws InvalidCastException when the object's .NET type is not
        /// T, whereas Mono.Android's JavaCast checks the Java type and can return a new wrapper of
        /// that type.
        /// </summary>
        public static T JavaCast<T>(this IJavaObject instance) where T : class => (T)(object)instance;
    }
}

namespace Java.Interop
{
    public static class JavaObjectExtensions
    {
        public static T JavaCast<T>(this IJavaObject instance) where T : class => (T)(object)instance;
    }
}

namespace Java.Lang
{
    /// <summary>
    /// Base of the bound Java classes. Wraps a .NET value where Java would box one (Integer, Float, ...).
    /// </summary>
    public class Object : IJavaObject
    {
        public Object()
        {
        }

        public Object(IntPtr handle, JniHandleOwnership transfer)
        {
            Handle = handle;
        }

        internal Object(object value)
        {
            Value = value;
        }

        public IntPtr Handle { get; }

        /// <summary>
        /// The wrapped .NET value, if this object boxes one.
        /// </summary>
        public object Value { get; }

        public bool IsDisposed { get; private set; }

        public T JavaCast<T>() where T : class => (T)(object)this;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            IsDisposed = true;
        }

        /// <summary>
        /// Without a wrapped value this gives the .NET type name rather than the output of the Java
        /// object's toString, as Mono.Android does.
        /// </summary>
        public override string ToString() => Value?.ToString() ?? base.ToString();

        public static Object FromValue(object value) => value as Object ?? new Object(value);

        public static explicit operator int(Object value) => Convert.ToInt32(value.Value);

        public static explicit operator long(Object value) => Convert.ToInt64(value.Value);

        public static explicit operator float(Object value) => Convert.ToSingle(value.Value);

        public static explicit operator bool(Object value) => Convert.ToBoolean(value.Value);

        public static explicit operator string(Object value) => value?.ToString();
    }

    public class Throwable : System.Exception, IJavaObject
    {
        public Throwable()
        {
        }

        public Throwable(string message) : base(message)
        {
        }

        public Throwable(string message, System.Exception cause) : base(message, cause)
        {
        }

        /// <summary>
        /// Always zero here, while a Mono.Android Throwable gives the JNI handle of its Java
        /// object.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;

        public static Throwable FromException(System.Exception e) => e as Throwable ?? new Throwable(e.Message, e);

        public void Dispose()
        {
        }
    }

    public class Exception : Throwable
    {
        public Exception()
        {
        }

        public Exception(string message) : base(message)
        {
        }

        public Exception(string message, System.Exception cause) : base(message, cause)
        {
        }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message)
        {
        }

        public RuntimeException(string message, Throwable cause) : base(message, cause)
        {
        }
    }

    public class InterruptedException : Exception
    {
        public InterruptedException(string message = null) : base(message)
        {
        }
    }

    public interface ICharSequence : IJavaObject
    {
        char CharAt(int index);

        int Length();

        ICharSequence SubSequenceFormatted(int start, int end);
    }

    public class String : Object, ICharSequence
    {
        private readonly string text;

        public String(string text)
        {
            this.text = text ?? string.Empty;
        }

        public char CharAt(int index) => text[index];

        public int Length() => text.Length;

        public ICharSequence SubSequenceFormatted(int start, int end) => new String(text.Substring(start, end - start));

        public override string ToString() => text;
    }

    public static class Character
    {
        public static bool IsWhitespace(char c) => char.IsWhiteSpace(c);
    }

    public class Class : Object
    {
        private Class(Type type)
        {
            Type = type;
        }

        public Type Type { get; }

        public static Class FromType(Type type) => new Class(type);
    }

    public class Runtime : Object
    {
        private static readonly Runtime Instance = new Runtime();

        public static Runtime GetRuntime() => Instance;

        /// <summary>
        /// All three figures come from the .NET garbage collector's heap and available memory, not
        /// from a Java heap as on Android.
        /// </summary>
        public long TotalMemory() => GC.GetGCMemoryInfo().HeapSizeBytes;

        public long FreeMemory() => Math.Max(0, GC.GetGCMemoryInfo().HeapSizeBytes - GC.GetTotalMemory(false));

        public long MaxMemory() => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
    }

    public interface IRunnable : IJavaObject
    {
        void Run();
    }

    public class Runnable : Object, IRunnable
    {
        private readonly Action action;

        public Runnable(Action action)
        {
            this.action = action;
        }

        public void Run() => action();
    }

    /// <summary>
    /// A Java thread over a .NET thread; Run is what the thread executes.
    /// </summary>
    public class Thread : Object, IRunnable
    {
        private readonly IRunnable target;
        private System.Threading.Thread thread;

        public Thread()
        {
        }

        public Thread(string name)
        {
            Name = name;
        }

        public Thread(IRunnable target)
        {
            this.target = target;
        }

        public string Name { get; set; }

        public virtual void Run() => target?.Run();

        public void Start()
        {
            // The .NET thread is a background thread, so it does not keep the process alive,
            // unlike a Java thread, which is non-daemon by default.
            thread = new System.Threading.Thread(Run) { IsBackground = true, Name = Name };
            thread.Start();
        }

        public void Join() => thread?.Join();
    }
}

namespace Java.IO
{
    /// <summary>
    /// A path on this machine.
    /// </summary>
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public string AbsolutePath => System.IO.Path.GetFullPath(Path);

        public string Name => System.IO.Path.GetFileName(Path);

        public bool Exists() => System.IO.File.Exists(Path) || System.IO.Directory.Exists(Path);

        public override string ToString() => Path;
    }
}

namespace Java.Util
{
    public class Locale : Java.Lang.Object
    {
        private readonly System.Globalization.CultureInfo culture;

        private Locale(System.Globalization.CultureInfo culture)
        {
            this.culture = culture;
        }

        public static Locale Default => new Locale(System.Globalization.CultureInfo.CurrentCulture);

        public override string ToString() => culture.Name.Replace('-', '_');
    }
}

namespace Java.Util.Concurrent
{
    public enum TimeUnit
    {
        Milliseconds,
        Seconds
    }

    public interface IExecutor : IJavaObject
    {
        void Execute(Java.Lang.IRunnable command);
    }

    public interface IFuture : IJavaObject
    {
        Task<Java.Lang.Object> Task { get; }
    }

    /// <summary>
    /// A future completed by the code that made it.
    /// </summary>
    public class CompletableFuture : Java.Lang.Object, IFuture
    {
        private readonly TaskCompletionSource<Java.Lang.Object> source = new TaskCompletionSource<Java.Lang.Object>();

        public Task<Java.Lang.Object> Task => source.Task;

        public static CompletableFuture CompletedFuture(Java.Lang.Object value)
        {
            var future = new CompletableFuture();
            future.Complete(value);
            return future;
        }

        public bool Complete(Java.Lang.Object value) => source.TrySetResult(value);
    }

    public static class FutureExtensions
    {
        public static async Task<Java.Lang.Object> GetAsync(this IFuture future, long timeout, TimeUnit unit)
        {
            var delay = unit == TimeUnit.Seconds ? TimeSpan.FromSeconds(timeout) : TimeSpan.FromMilliseconds(timeout);
            if (await System.Threading.Tasks.Task.WhenAny(future.Task, System.Threading.Tasks.Task.Delay(delay)) != future.Task)
            {
                throw new TimeoutException();
            }

            return await future.Task;
        }
    }

    public static class Executors
    {
        public static IExecutor NewSingleThreadExecutor() => new SingleThreadExecutor();

        private class SingleThreadExecutor : Java.Lang.Object, IExecutor
        {
            private readonly BlockingCollection<Java.Lang.IRunnable> queue = new BlockingCollection<Java.Lang.IRunnable>();

            public SingleThreadExecutor()
            {
                new System.Threading.Thread(() =>
                {
                    foreach (var runnable in queue.GetConsumingEnumerable())
                    {
                        runnable.Run();
                    }
                }) { IsBackground = true, Name = "executor" }.Start();
            }

            public void Execute(Java.Lang.IRunnable command) => queue.Add(command);
        }
    }
}

namespace Java.Nio
{
    /// <summary>
    /// A buffer over pinned managed memory, so that GetDirectBufferAddress gives a usable address.
    /// </summary>
    public class Buffer : Java.Lang.Object
    {
        private readonly System.Runtime.InteropServices.GCHandle pin;

        protected Buffer(Array data, int byteLength)
        {
            Data = data;
            ByteLength = byteLength;
            pin = System.Runtime.InteropServices.GCHandle.Alloc(data, System.Runtime.InteropServices.GCHandleType.Pinned);
        }

        public Array Data { get; }

        protected int ByteLength { get; }

        public int Position { get; set; }

        public virtual int Remaining() => Data.Length - Position;

        public IntPtr GetDirectBufferAddress() => pin.AddrOfPinnedObject();

        protected override void Dispose(bool disposing)
        {
            if (pin.IsAllocated)
            {
                pin.Free();
            }

            base.Dispose(disposing);
        }
    }

    public class ByteBuffer : Buffer
    {
        public ByteBuffer(byte[] data) : base(data, data.Length)
        {
        }
    }

    public class FloatBuffer : Buffer
    {
        public FloatBuffer(float[] data) : base(data, data.Length * 4)
        {
        }
    }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException(string message = null) : base(message)
        {
        }
    }

    public class FileNotFoundException : IOException
    {
        public FileNotFoundException(string message = null) : base(message)
        {
        }
    }
}

namespace Java.Util.Concurrent.Atomic
{
    // RequesterClient.Droid imports this namespace without using a type of it; the namespace needs one type to exist.
    public class AtomicBoolean : Java.Lang.Object
    {
        public AtomicBoolean(bool initialValue)
        {
            Value = initialValue;
        }

        public bool Value { get; set; }
    }
}
