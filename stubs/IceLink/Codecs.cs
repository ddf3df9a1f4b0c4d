// Stand-in for FM.IceLink's codec, converter, recorder and echo-canceller classes (Yuv, Vp8, Vp9, Opus, Pcmu, Pcma, Matroska, AudioProcessing): placeholders that encode, decode and record nothing.
namespace FM.IceLink.Yuv
{
    /// <summary>
    /// Converts frames to the output format; the stand-in raises a black frame of the same size.
    /// </summary>
    public class ImageConverter : VideoPipe
    {
        public ImageConverter(VideoFormat outputFormat) : this(null, outputFormat)
        {
        }

        public ImageConverter(VideoFormat inputFormat, VideoFormat outputFormat)
        {
            InputFormat = inputFormat;
            OutputFormat = outputFormat;
        }

        public VideoFormat InputFormat { get; }

        public VideoFormat OutputFormat { get; }

        public double Scale { get; set; } = 1.0;

        public void ProcessFrame(VideoFrame frame)
        {
            var buffer = frame.LastBuffer;
            var output = VideoBuffer.Blank((int) (buffer.Width * Scale), (int) (buffer.Height * Scale), OutputFormat);
            output.Orientation = buffer.Orientation;
            output.RtpSequenceNumbers = buffer.RtpSequenceNumbers;
            RaiseFrame(new VideoFrame(output) { RtpSequenceNumber = frame.RtpSequenceNumber });
        }
    }
}

namespace FM.IceLink.Vp8
{
    public class Encoder : VideoEncoder
    {
    }

    public class Decoder : VideoDecoder
    {
    }
}

namespace FM.IceLink.Vp9
{
    public class Encoder : VideoEncoder
    {
    }

    public class Decoder : VideoDecoder
    {
    }
}

namespace FM.IceLink.Opus
{
    public class Encoder : AudioEncoder
    {
        public Encoder(AudioConfig config)
        {
            Config = config;
        }

        public AudioConfig Config { get; }

        /// <summary>
        /// Only stored in this stub, which encodes nothing; in FM.IceLink this setting and the two
        /// below tune the Opus encoder's bitrate and its forward error correction.
        /// </summary>
        public int TargetBitrate { get; set; }

        public bool DisableFec { get; set; }

        public int PercentLossToTriggerFEC { get; set; }
    }

    public class Decoder : AudioDecoder
    {
        public Decoder(AudioConfig config)
        {
            Config = config;
        }

        public AudioConfig Config { get; }

        /// <summary>
        /// Only stored in this stub; in FM.IceLink it turns off the Opus decoder's packet loss
        /// concealment.
        /// </summary>
        public bool DisablePlc { get; set; }
    }
}

namespace FM.IceLink.Pcmu
{
    public class Decoder : AudioDecoder
    {
        public Decoder(AudioConfig config)
        {
            Config = config;
        }

        public AudioConfig Config { get; }
    }
}

namespace FM.IceLink.Pcma
{
    public class Decoder : AudioDecoder
    {
        public Decoder(AudioConfig config)
        {
            Config = config;
        }

        public AudioConfig Config { get; }
    }
}

namespace FM.IceLink.Matroska
{
    /// <summary>
    /// A recorder to a Matroska file; the stand-in writes nothing.
    /// </summary>
    public class VideoSink : FM.IceLink.VideoSink
    {
        public VideoSink(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class AudioSink : FM.IceLink.AudioSink
    {
        public AudioSink(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}

namespace FM.IceLink.AudioProcessing
{
    public class AecProcessor : AecPipe
    {
        public AecProcessor(AudioConfig config, int tailLength)
        {
            Config = config;
            TailLength = tailLength;
        }

        public AudioConfig Config { get; }

        /// <summary>
        /// Echo delay in milliseconds.
        /// </summary>
        public int TailLength { get; }
    }
}
