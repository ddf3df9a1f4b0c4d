/*
 * Redraws a bitmap so that it appears upright for an encoded origin, returning a new bitmap, or
 * the input itself when the origin is TopLeft. For each origin it chooses a rotation, a flip and a
 * translation, and swaps width and height for quarter-turn origins. It then draws the source onto
 * a fresh canvas with those transforms and disposes the source.
 */
using System;
using SkiaSharp;

namespace SelmeVex.TeleService.RequesterClient.Core.Extensions
{
    public static class SKBitmapExtensions
    {
        public static SKBitmap WithOrientationRespect(this SKBitmap bitmap, SKEncodedOrigin orientation)
        {
            if (bitmap == null)
            {
                throw new ArgumentNullException(nameof(bitmap));
            }

            if (orientation == SKEncodedOrigin.TopLeft)
            {
                return bitmap;
            }

            // Origins not named in the switch keep these identity values, giving an unchanged
            // copy.
            float rotationDegrees = 0; // rotation angle to position the origin
            var width = bitmap.Width;
            var height = bitmap.Height;
            var translateX = 0;
            var translateY = 0;
            var scaleX = 1;
            var scaleY = 1;

            switch (orientation)
            {
                case SKEncodedOrigin.LeftTop:
                    scaleY = -1; // flip vertically
                    rotationDegrees = -90;
                    width = bitmap.Height;
                    height = bitmap.Width;
                    break;
                case SKEncodedOrigin.LeftBottom:
                    rotationDegrees = -90;
                    width = bitmap.Height;
                    height = bitmap.Width;
                    translateY = height;
                    break;
                case SKEncodedOrigin.BottomRight:
                    rotationDegrees = 180;
                    translateX = width;
                    translateY = height;
                    break;
                case SKEncodedOrigin.BottomLeft:
                    scaleY = -1; // flip vertically
                    translateY = -height;
                    break;
                case SKEncodedOrigin.RightBottom:
                    scaleY = -1; // flip vertically
                    rotationDegrees = 90;
                    width = bitmap.Height;
                    height = bitmap.Width;
                    translateX = width;
                    translateY = -height;
                    break;
                case SKEncodedOrigin.RightTop:
                    rotationDegrees = 90;
                    width = bitmap.Height;
                    height = bitmap.Width;
                    translateX = width;
                    break;
                case SKEncodedOrigin.TopRight:
                    scaleX = -1; // mirror horizontally
                    translateX = -width;
                    break;
            }

            // For quarter-turn origins the dimensions are swapped, so a 4000x3000 input gives a
            // 3000x4000 result.
            var rotatedBitmap = new SKBitmap(width, height);
            // Disposes the input bitmap, so callers must not use it afterwards unless the origin
            // was TopLeft and it was returned unchanged.
            using (bitmap)
            using (var canvas = new SKCanvas(rotatedBitmap))
            {
                // Calls compose so that each pixel is rotated first, then translated, then scaled.
                // For BottomRight with 100x50, rotating 180 degrees moves the image to
                // (-100,-50)-(0,0), and translating by (100,50) brings it back to (0,0)-(100,50).
                canvas.Scale(scaleX, scaleY);
                canvas.Translate(translateX, translateY);
                canvas.RotateDegrees(rotationDegrees);
                canvas.DrawBitmap(bitmap, 0, 0);
            }

            return rotatedBitmap;
        }
    }
}
