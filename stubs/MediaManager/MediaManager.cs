// Stand-in for Plugin.MediaManager (not served here): there is no video output; playing a file only walks the player states in real time.
// Seam: MediaManagerImplementation.FallbackDuration (settable) is the play time of a file whose length cannot be read from an MP4/MOV header.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MediaManager.Media;
using MediaManager.Playback;
using MediaManager.Player;
using MediaManager.Video;

namespace MediaManager
{
    public interface IMediaManager
    {
        MediaPlayerState State { get; }

        IMediaPlayer MediaPlayer { get; }

        event EventHandler<StateChangedEventArgs> StateChanged;

        /// <summary>
        /// Raised when the current item has played to its end.
        /// </summary>
        event EventHandler<MediaItemEventArgs> MediaItemFinished;

        void Init();

        /// <summary>
        /// Resumes the current item, or plays it again from the start once it has stopped.
        /// </summary>
        Task Play();

        /// <summary>
        /// Makes the uri (a file path, optionally with "file://") the current item and plays it.
        /// </summary>
        Task Play(string uri);

        Task PlayPause();

        Task Stop();
    }

    public static class CrossMediaManager
    {
        private static readonly Lazy<IMediaManager> implementation = new Lazy<IMediaManager>(() => new MediaManagerImplementation());

        public static IMediaManager Current => implementation.Value;
    }

    /// <summary>
    /// Play(uri) goes to Loading, then to Failed if the file does not exist, else to Playing.
    /// Playing lasts the file's duration from its MP4/MOV header ('mvhd' box), or
    /// <see cref="FallbackDuration"/>; pausing holds the remaining time. At the end
    /// MediaItemFinished is raised and, unless a handler has already stopped or restarted the
    /// player, the state becomes Stopped. Events are raised outside the internal lock, from the
    /// calling thread or a timer thread.
    /// </summary>
    public class MediaManagerImplementation : IMediaManager
    {
        private readonly object stateLock = new object();
        private MediaPlayerState state = MediaPlayerState.Stopped;
        private string currentUri;
        private string currentPath;
        private TimeSpan duration;
        private TimeSpan remaining;
        private Stopwatch playingSince;
        private CancellationTokenSource countdown;
        private int playback;

        public static TimeSpan FallbackDuration { get; set; } = TimeSpan.FromSeconds(5);

        public MediaPlayerState State
        {
            get
            {
                lock (stateLock)
                {
                    return state;
                }
            }
        }

        public IMediaPlayer MediaPlayer { get; } = new MediaPlayer();

        public event EventHandler<StateChangedEventArgs> StateChanged;

        public event EventHandler<MediaItemEventArgs> MediaItemFinished;

        public void Init()
        {
        }

        public Task Play(string uri)
        {
            lock (stateLock)
            {
                currentUri = uri;
                currentPath = uri.StartsWith("file://", StringComparison.Ordinal) ? new Uri(uri).LocalPath : uri;
            }

            return Load();
        }

        public Task Play()
        {
            bool restart;
            lock (stateLock)
            {
                if (currentPath == null || state == MediaPlayerState.Playing || state == MediaPlayerState.Loading)
                {
                    return Task.CompletedTask;
                }

                restart = state != MediaPlayerState.Paused;
            }

            if (restart)
            {
                return Load();
            }

            Resume();
            return Task.CompletedTask;
        }

        public Task PlayPause()
        {
            MediaPlayerState current;
            lock (stateLock)
            {
                current = state;
            }

            switch (current)
            {
                case MediaPlayerState.Playing:
                    Pause();
                    return Task.CompletedTask;
                case MediaPlayerState.Paused:
                    Resume();
                    return Task.CompletedTask;
                default:
                    return Play();
            }
        }

        public Task Stop()
        {
            lock (stateLock)
            {
                CancelCountdown();
                playback++;
                remaining = duration;
            }

            SetState(MediaPlayerState.Stopped);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Starts the current item from the beginning.
        /// </summary>
        private async Task Load()
        {
            string path;
            int loading;
            lock (stateLock)
            {
                CancelCountdown();
                loading = ++playback;
                path = currentPath;
            }

            SetState(MediaPlayerState.Loading);
            TimeSpan? length = File.Exists(path) ? await Task.Run(() => ReadDuration(path)) ?? FallbackDuration : (TimeSpan?)null;
            lock (stateLock)
            {
                if (loading != playback)
                {
                    // Stopped or replaced while loading.
                    return;
                }

                if (length == null)
                {
                    duration = TimeSpan.Zero;
                    remaining = TimeSpan.Zero;
                }
                else
                {
                    duration = length.Value;
                    remaining = length.Value;
                    StartCountdown();
                }
            }

            SetState(length == null ? MediaPlayerState.Failed : MediaPlayerState.Playing);
        }

        private void Pause()
        {
            lock (stateLock)
            {
                if (state != MediaPlayerState.Playing)
                {
                    return;
                }

                CancelCountdown();
                remaining -= playingSince.Elapsed;
                if (remaining < TimeSpan.Zero)
                {
                    remaining = TimeSpan.Zero;
                }
            }

            SetState(MediaPlayerState.Paused);
        }

        private void Resume()
        {
            lock (stateLock)
            {
                if (state != MediaPlayerState.Paused)
                {
                    return;
                }

                StartCountdown();
            }

            SetState(MediaPlayerState.Playing);
        }

        /// <summary>
        /// Called under the lock.
        /// </summary>
        private void StartCountdown()
        {
            var cancellation = new CancellationTokenSource();
            countdown = cancellation;
            playingSince = Stopwatch.StartNew();
            var finishing = playback;
            var uri = currentUri;
            Task.Delay(remaining, cancellation.Token).ContinueWith(
                t => Finished(finishing, uri),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Called under the lock.
        /// </summary>
        private void CancelCountdown()
        {
            countdown?.Cancel();
            countdown = null;
        }

        private void Finished(int finishing, string uri)
        {
            lock (stateLock)
            {
                if (finishing != playback || state != MediaPlayerState.Playing)
                {
                    return;
                }

                countdown = null;
                remaining = duration;
            }

            MediaItemFinished?.Invoke(this, new MediaItemEventArgs(uri));
            lock (stateLock)
            {
                if (finishing != playback || state != MediaPlayerState.Playing)
                {
                    return;
                }

                playback++;
            }

            SetState(MediaPlayerState.Stopped);
        }

        private void SetState(MediaPlayerState newState)
        {
            lock (stateLock)
            {
                if (state == newState)
                {
                    return;
                }

                state = newState;
            }

            StateChanged?.Invoke(this, new StateChangedEventArgs(newState));
        }

        /// <summary>
        /// Duration from the 'mvhd' box inside the top-level 'moov' box of an ISO media file
        /// (MP4, MOV, 3GP); null if the file has none.
        /// </summary>
        private static TimeSpan? ReadDuration(string path)
        {
            try
            {
                using var stream = File.OpenRead(path);
                using var reader = new BinaryReader(stream);
                var moov = FindBox(reader, stream.Length, "moov");
                if (moov == null)
                {
                    return null;
                }

                var mvhd = FindBox(reader, moov.Value, "mvhd");
                if (mvhd == null)
                {
                    return null;
                }

                var version = reader.ReadByte();
                reader.ReadBytes(3);
                reader.ReadBytes(version == 1 ? 16 : 8);
                var timescale = ReadUInt32(reader);
                var units = version == 1 ? ReadUInt64(reader) : ReadUInt32(reader);
                return timescale == 0 ? (TimeSpan?)null : TimeSpan.FromSeconds((double)units / timescale);
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }

        /// <summary>
        /// Walks the boxes from the reader's position up to end; on a match the reader stands at
        /// the box's content and the content's end is returned.
        /// </summary>
        private static long? FindBox(BinaryReader reader, long end, string type)
        {
            var stream = reader.BaseStream;
            while (stream.Position + 8 <= end)
            {
                var start = stream.Position;
                long size = ReadUInt32(reader);
                var boxType = Encoding.ASCII.GetString(reader.ReadBytes(4));
                if (size == 1)
                {
                    size = (long)ReadUInt64(reader);
                }
                else if (size == 0)
                {
                    size = end - start;
                }

                if (size < 8 || start + size > end)
                {
                    return null;
                }

                if (boxType == type)
                {
                    return start + size;
                }

                stream.Position = start + size;
            }

            return null;
        }

        private static uint ReadUInt32(BinaryReader reader)
        {
            var bytes = reader.ReadBytes(4);
            if (bytes.Length < 4)
            {
                throw new EndOfStreamException();
            }

            return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        }

        private static ulong ReadUInt64(BinaryReader reader)
        {
            return (ulong)ReadUInt32(reader) << 32 | ReadUInt32(reader);
        }
    }

    /// <summary>
    /// The player's settings; there is no picture, so they are only kept.
    /// </summary>
    public class MediaPlayer : IMediaPlayer
    {
        public VideoAspectMode VideoAspect { get; set; }
    }
}

namespace MediaManager.Player
{
    public enum MediaPlayerState
    {
        Stopped,
        Loading,
        Buffering,
        Playing,
        Paused,
        Failed
    }

    public interface IMediaPlayer
    {
        MediaManager.Video.VideoAspectMode VideoAspect { get; set; }
    }
}

namespace MediaManager.Playback
{
    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(MediaManager.Player.MediaPlayerState state)
        {
            State = state;
        }

        public MediaManager.Player.MediaPlayerState State { get; }
    }
}

namespace MediaManager.Media
{
    public class MediaItemEventArgs : EventArgs
    {
        public MediaItemEventArgs(string mediaUri)
        {
            MediaUri = mediaUri;
        }

        /// <summary>
        /// The uri the item was played from.
        /// </summary>
        public string MediaUri { get; }
    }
}

namespace MediaManager.Video
{
    public enum VideoAspectMode
    {
        None,
        AspectFit,
        AspectFill
    }
}
