/*
 * Holds one raw video frame: its byte buffer, width and height combined into a Size, and an
 * orientation value, all fixed at construction.
 */
using SelmeVex.TeleService.RequesterClient.Core.Common;

namespace SelmeVex.TeleService.RequesterClient.Core.Media
{
    public class Frame
    {
        public Size Size { get; }
        public int Orientation { get; }
        public byte[] Data { get; }
        public Frame(byte[] data, int width, int height, int orientation)
        {
            Size = new Size(width, height);
            Orientation = orientation;
            Data = data;
        }
	}
}
