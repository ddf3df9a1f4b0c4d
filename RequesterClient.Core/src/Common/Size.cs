namespace SelmeVex.TeleService.RequesterClient.Core.Common
{
    /// <summary>
    /// Width and height of a video stream in pixels. A value type, so an unset field or default
    /// argument is Zero rather than null.
    /// </summary>
    public struct Size
    {
        public static readonly Size Zero = new Size(0, 0);

        /// <summary>
        /// Stand-in resolution for a stream whose size is not known yet.
        /// </summary>
        public static readonly Size Default = new Size(640, 480);

        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }

        public bool IsZero => Width == 0 && Height == 0;

        public override string ToString()
        {
            return $"{Width}x{Height}";
        }
    }
}
