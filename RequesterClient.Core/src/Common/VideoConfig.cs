using System;

namespace SelmeVex.TeleService.RequesterClient.Core.Common
{
    /// <summary>
    /// Camera capture resolution and frame rate. A zero size means no configuration was chosen and
    /// the platform default applies.
    /// </summary>
    public class VideoConfig : IEquatable<VideoConfig>
    {
        public VideoConfig(Size size, int frameRate)
        {
            Size = size;
            FrameRate = frameRate;
        }

        /// <summary>
        /// Configuration the camera is started with; starts as the zero configuration.
        /// </summary>
        public static VideoConfig Current { get; set; } = new VideoConfig(Size.Zero, 0);

        public Size Size { get; }

        public int FrameRate { get; }

        public bool IsZero => Size.IsZero;

        public bool Equals(VideoConfig other)
        {
            if (other == null)
            {
                return false;
            }

            return Size.Equals(other.Size) && FrameRate == other.FrameRate;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as VideoConfig);
        }

        public override int GetHashCode()
        {
            return Size.GetHashCode() * 397 ^ FrameRate;
        }

        public override string ToString()
        {
            return $"{Size} @ {FrameRate} fps";
        }
    }
}
