// Stand-in for FM.IceLink.Android (CameraPreview, CameraSource, AudioRecordSource, AudioTrackSink, OpenGLSink): no camera, microphone or speaker is used; sources only walk their states and views are empty.
using FM.IceLink;
using Context = global::Android.Content.Context;
using FrameLayout = global::Android.Widget.FrameLayout;

namespace FM.IceLink.Android
{
    /// <summary>
    /// The view a camera source previews into; it shows nothing.
    /// </summary>
    public class CameraPreview
    {
        public CameraPreview(Context context, LayoutScale layoutScale)
        {
            View = new global::Android.Views.View(context);
            LayoutScale = layoutScale;
        }

        public global::Android.Views.View View { get; }

        public LayoutScale LayoutScale { get; }
    }

    /// <summary>
    /// A camera source with a back and a front input (back by default); while started it holds a
    /// Camera whose parameters (flash mode) can be set; it raises no frames.
    /// </summary>
    public class CameraSource : CameraSourceBase
    {
        public CameraSource(CameraPreview preview, VideoConfig config) : base(VideoFormat.Nv21, config)
        {
            Preview = preview;
            Input = BackInput;
        }

        public CameraPreview Preview { get; }

        public SourceInput BackInput { get; } = new SourceInput("0", "Back camera");

        public SourceInput FrontInput { get; } = new SourceInput("1", "Front camera");

        public global::Android.Hardware.Camera Camera { get; private set; }

        public override string Label => "Android Camera Source";

        public override Future<SourceInput[]> GetInputs()
        {
            var promise = new Promise<SourceInput[]>();
            promise.Resolve(new[] { BackInput, FrontInput });
            return promise;
        }

        protected override Future<object> DoStart()
        {
            Camera = new global::Android.Hardware.Camera();
            return base.DoStart();
        }

        protected override Future<object> DoStop()
        {
            Camera = null;
            return base.DoStop();
        }
    }

    /// <summary>
    /// The microphone source, with one input.
    /// </summary>
    public class AudioRecordSource : AudioSource
    {
        public AudioRecordSource(Context context, AudioConfig config) : base(config)
        {
            Context = context;
            Input = new SourceInput("default", "Microphone");
        }

        public Context Context { get; }

        public override string Label => "Android Audio Record Source";

        /// <summary>
        /// Capture buffer delay in milliseconds.
        /// </summary>
        public static int getBufferDelay(AudioConfig config)
        {
            return 20;
        }
    }

    /// <summary>
    /// The speaker sink; it plays nothing.
    /// </summary>
    public class AudioTrackSink : AudioSink
    {
        public AudioTrackSink(AudioConfig config)
        {
            Config = config;
        }

        public AudioConfig Config { get; }

        /// <summary>
        /// Playback buffer delay in milliseconds.
        /// </summary>
        public static int getBufferDelay(AudioConfig config)
        {
            return 20;
        }
    }

    /// <summary>
    /// The remote video view; it stays empty.
    /// </summary>
    public class OpenGLSink : ViewSink<FrameLayout>
    {
        public OpenGLSink(Context context, LayoutScale layoutScale)
        {
            View = new FrameLayout(context);
            LayoutScale = layoutScale;
        }

        public LayoutScale LayoutScale { get; }
    }
}
