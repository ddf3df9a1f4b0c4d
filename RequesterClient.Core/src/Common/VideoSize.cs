using System;
using SkiaSharp;

namespace SelmeVex.TeleService.RequesterClient.Core.Common
{
    /// <summary>
    /// Where a video is shown on screen (in DIP) together with the resolution of the stream it
    /// shows, so points can be mapped between screen and image coordinates.
    /// </summary>
    public class VideoSize : IEquatable<VideoSize>
    {
        public VideoSize(SKRectI position, Size streamResolution)
        {
            Position = position;
            StreamResolution = streamResolution;
        }

        public SKRectI Position { get; }

        public Size StreamResolution { get; }

        /// <summary>
        /// On-screen width, taken from Position.
        /// </summary>
        public int Width => Position.Width;

        /// <summary>
        /// On-screen height, taken from Position.
        /// </summary>
        public int Height => Position.Height;

        public bool Equals(VideoSize other)
        {
            if (other == null)
            {
                return false;
            }

            return Position.Equals(other.Position) && StreamResolution.Equals(other.StreamResolution);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as VideoSize);
        }

        public override int GetHashCode()
        {
            return Position.GetHashCode() * 397 ^ StreamResolution.GetHashCode();
        }

        public override string ToString()
        {
            return $"{Position} ({StreamResolution})";
        }
    }
}
