using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using SkiaSharp;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Common.Ar;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Interaction;

namespace SelmeVex.TeleService.RequesterClient.Core.Media
{
    public static class AnnotationHelper
    {
        /// <summary>
        /// Converts the distance between two points in DIP to a distance between them in image.
        /// </summary>
        /// <param name="sizes">Sizes.</param>
        /// <param name="d">Distance in DIP.</param>
        public static float ToImageDistance(VideoSize sizes, float d)
        {
            // Ratio of stream pixels per DIP along X only; Y is assumed to scale the same.
            // Example: stream width 1280 over view width 640 gives 2, so 10 DIP becomes 20 image
            // units.
            float ratio = (float)sizes.StreamResolution.Width / (float)sizes.Position.Width;
            float imageX1 = d * ratio;
            return imageX1;
        }

        /// <summary>
        /// Converts a point in DIP to a position in image space.
        /// </summary>
        /// <param name="frame">Sizes.</param>
        /// <param name="x">The x coordinate.</param>
        /// <param name="y">The y coordinate.</param>
        /// <param name="mirrorX"><c>true</c> if X should be mirrored.</param>
        public static SKPoint ToImageCoordinates(VideoSize frame, float x, float y, bool mirrorX = false)
        {
            float xr = (float)frame.StreamResolution.Width / (float)frame.Position.Width;
            float yr = (float)frame.StreamResolution.Height / (float)frame.Position.Height;
            // The view offset is removed before scaling, so a point at the view's top-left maps to
            // image (0,0).
            float offsetX = x - frame.Position.Left;
            float offsetY = y - frame.Position.Top;
            float imageX = offsetX * xr;
            // Mirroring happens after scaling, in image space: with width 1280, image X 100
            // becomes 1180.
            imageX = mirrorX ? frame.StreamResolution.Width - imageX : imageX;
            return new SKPoint(
                imageX,
                offsetY * yr);
        }

        /// <summary>
        /// Converts a point in image space to a position in DIP.
        /// </summary>
        /// <param name="frame">Sizes.</param>
        /// <param name="x">The x coordinate.</param>
        /// <param name="y">The y coordinate.</param>
        /// <param name="mirrorX"><c>true</c> if X should be mirrored.</param>
        public static SKPoint FromImageCoordinates(VideoSize frame, float x, float y, bool mirrorX = false)
        {
            float xr = (float)frame.Position.Width / (float)frame.StreamResolution.Width;
            float yr = (float)frame.Position.Height / (float)frame.StreamResolution.Height;
            // Mirroring is undone before scaling back to DIP, the reverse order of
            // ToImageCoordinates, so the two calls round-trip.
            float imageX = (mirrorX ? frame.StreamResolution.Width - x : x) * xr;
            float imageY = y * yr;
            return new SKPoint(
                imageX + frame.Position.Left,
                imageY + frame.Position.Top);
        }

        /// <summary>
        /// Converts the path geometry.
        /// </summary>
        /// <param name="path">Path.</param>
        /// <param name="oldSize">Old size.</param>
        /// <param name="newSize">New size.</param>
        public static void ConvertPathToNewScreenCoordinates(this SKPath path, VideoSize oldSize, VideoSize newSize)
        {
            ConvertPathsToNewScreenCoordinates(new[] { path }, oldSize, newSize);
        }

        /// <summary>
        /// Converts the paths geometry.
        /// </summary>
        /// <param name="paths">Paths.</param>
        /// <param name="oldSize">Old size.</param>
        /// <param name="newSize">New size.</param>
        public static void ConvertPathsToNewScreenCoordinates(this IEnumerable<SKPath> paths, VideoSize oldSize, VideoSize newSize)
        {
            // Order matters: move the old view origin to zero, scale by the size ratio, then move
            // to the new origin. Offsets are converted from DIP because the paths are held in
            // pixels.
            var matrix = SKMatrix.MakeTranslation(
                -oldSize.Position.Left.FromDIP(),
                -oldSize.Position.Top.FromDIP());
            // Scale uses the VideoSize Width/Height, not the position offsets; a zero old size
            // gives an infinite factor.
            SKMatrix.PostConcat(ref matrix, SKMatrix.MakeScale(
                (float)newSize.Width / (float)oldSize.Width, 
                (float)newSize.Height / (float)oldSize.Height));
            SKMatrix.PostConcat(ref matrix, SKMatrix.MakeTranslation(
                newSize.Position.Left.FromDIP(),
                newSize.Position.Top.FromDIP()));
            foreach (var path in paths)
            {
                path.Transform(matrix);
            }
        }

        /// <summary>
        /// Converts the paths geometry.
        /// </summary>
        /// <param name="paths">Paths.</param>
        /// <param name="newSize">New size.</param>
        /// <param name="mirrorX"><c>true</c> when the X axis should be mirrored.</param>
        public static void ConvertPathsFromImageCoordinates(this IEnumerable<SKPath> paths, VideoSize newSize, bool mirrorX)
        {
            // Steps run in image space first (mirror, scale to DIP, offset), and the DIP factor is
            // applied last.
            var matrix = SKMatrix.MakeIdentity();
            if(mirrorX)
            {
                // mirror at middle of original image (+(-width))
                SKMatrix.PostConcat(ref matrix, SKMatrix.MakeTranslation((float)-newSize.StreamResolution.Width, 0));
                // Shifting by minus the width and then negating X gives width - x, matching
                // ToImageCoordinates.
                SKMatrix.PostConcat(ref matrix, SKMatrix.MakeScale(-1, 1));
            }
            // adjust to screen scaling
            SKMatrix.PostConcat(ref matrix, SKMatrix.MakeScale(
                (float)newSize.Position.Width / (float)newSize.StreamResolution.Width,
                (float)newSize.Position.Height / (float)newSize.StreamResolution.Height));
            SKMatrix.PostConcat(ref matrix, SKMatrix.MakeTranslation(
                newSize.Position.Left,
                newSize.Position.Top));
            // scale down to pixel size because paths are DIP
            SKMatrix.PostConcat(ref matrix, SKMatrix.MakeScale(
                1f/(float)SkiaSharpExtensions.DipFactor,
                1f/(float)SkiaSharpExtensions.DipFactor));
            foreach (var path in paths)
            {
                path.Transform(matrix);
            }
        }

        /// <summary>
        /// Convert the paths geometry to image space.
        /// </summary>
        /// <param name="paths">Paths.</param>
        /// <param name="videoSizeInDip">Size of media in screen DIP.</param>
        /// <param name="mirrorX"><c>true</c> when the X axis should be mirrored.</param>
        public static void ConvertPathsToImageCoordinates(this IEnumerable<Tuple<SKPath, SKColor>> paths, VideoSize videoSizeInDip, bool mirrorX)
        {
            // Reverse of ConvertPathsFromImageCoordinates: the DIP factor is applied first, then
            // offset, scale and optional mirror.
            var matrix = SKMatrix.MakeScale((float)SkiaSharpExtensions.DipFactor, (float)SkiaSharpExtensions.DipFactor);
            SKMatrix.PostConcat(ref matrix, SKMatrix.MakeTranslation(
                -videoSizeInDip.Position.Left,
                -videoSizeInDip.Position.Top));
            SKMatrix.PostConcat(ref matrix, SKMatrix.MakeScale(
                (float)videoSizeInDip.StreamResolution.Width / (float)videoSizeInDip.Position.Width,
                (float)videoSizeInDip.StreamResolution.Height / (float)videoSizeInDip.Position.Height));
            if (mirrorX)
            {
                SKMatrix.PostConcat(ref matrix, SKMatrix.MakeTranslation((float)-videoSizeInDip.StreamResolution.Width, 0));
                SKMatrix.PostConcat(ref matrix, SKMatrix.MakeScale(-1, 1));
            }
            foreach (var path in paths)
            {
                path.Item1.Transform(matrix);
            }
        }

        /// <summary>
        /// Convert the paths geometry to image space.
        /// </summary>
        /// <param name="paths">Tuples of paths and paints.</param>
        /// <param name="renderedPixelRect">Size of media in screen pixels.</param>
        /// <param name="imageSize">Image size.</param>
        public static void ConvertPathsToImageCoordinates(this IEnumerable<Tuple<SKPath, SKPaint>> paths, SKRectI renderedPixelRect, SKSize imageSize)
        {
            // Screen pixels to image coordinates
            var matrix = SKMatrix.MakeTranslation(-(float)renderedPixelRect.Left, -(float)renderedPixelRect.Top);
            // Integer rect width is promoted to float here; a zero-width rect gives an infinite
            // scale.
            SKMatrix.PostConcat(ref matrix, SKMatrix.MakeScale(
                imageSize.Width / renderedPixelRect.Width,
                imageSize.Height / renderedPixelRect.Height));

            foreach (var path in paths)
            {
                path.Item1.Transform(matrix);
                // The paint's stroke width is changed in place, so calling this twice on the same
                // paints converts it twice.
                path.Item2.StrokeWidth = SkiaSharpExtensions.ToDIP(path.Item2.StrokeWidth);
            }
        }

        /// <summary>
        /// Pointers only shift with the view origin and are not rescaled, unlike the paths.
        /// </summary>
        public static void ConvertPointersToNewScreenCoordinates(this ConcurrentQueue<Tuple<SKPoint, SKColor, CancellationTokenSource>> points, VideoSize oldSize, VideoSize newSize)
        {
            var matrix = SKMatrix.MakeTranslation(
                -oldSize.Position.Left.FromDIP(),
                -oldSize.Position.Top.FromDIP());
            SKMatrix.PostConcat(ref matrix, SKMatrix.MakeTranslation(
                newSize.Position.Left.FromDIP(),
                newSize.Position.Top.FromDIP()));

            // A ConcurrentQueue cannot be edited in place, so all items are drained and mapped
            // points are enqueued again. Items added by other threads meanwhile may be moved or
            // missed.
            var dequeuedPoints = new List<Tuple<SKPoint, SKColor, CancellationTokenSource>>();
            while (points.TryDequeue(out var point))
            {
                dequeuedPoints.Add(point);
            }

            foreach (var point in dequeuedPoints)
            {
                SKPoint newPoint = matrix.MapPoint(point.Item1);
                points.Enqueue(Tuple.Create(newPoint, point.Item2, point.Item3));
            }
        }

        public static void DrawArAnnotations(this SKCanvas canvas, Tuple<ArAnchor, SKColor>[] arTrackables, float radius, SKPaint paint)
        {
            // 0-1 range relative to the edge of the outer circle (its actual size (= 0.5) adjusted for the stroke width)
            float radiusRange = paint.StrokeWidth / 2;
            // Gradient stops: solid color up to the inner edge of the stroke, fading to
            // transparent at the outer edge. Example: radius 20 and stroke 4 give a stop at 18/22,
            // about 0.82.
            float[] pos = { (radius - radiusRange) / (radius + radiusRange), 1f };

            foreach ((ArAnchor trackble, SKColor color) in arTrackables)
            {
                // Save/Restore keeps each anchor's scale from affecting the next one.
                canvas.Save();
                canvas.Scale(trackble.Scale, trackble.Scale, trackble.X, trackble.Y);

                // set tracked color
                paint.Color = color;
                // The shared paint keeps the last color and shader after the loop ends.
                paint.Shader = SKShader.CreateRadialGradient(new SKPoint(trackble.X, trackble.Y), radius + radiusRange,
                    new[] { color, SKColors.Transparent }, pos, SKShaderTileMode.Clamp);

                // draw circle
                canvas.DrawCircle(trackble.X, trackble.Y, radius, paint);

                canvas.Restore();
            }
        }
    }
}
