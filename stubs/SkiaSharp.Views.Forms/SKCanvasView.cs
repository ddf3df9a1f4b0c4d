// Stand-in for SkiaSharp.Views.Forms' SKCanvasView (not served here): paints into a raster SKSurface of the view's size in pixels.
// Seams: Device.Info.ScalingFactor (pixels per unit, set by the device stand-in as Forms.Init does); LastSnapshot, the picture of the last paint.
using System;
using SkiaSharp;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    /// <summary>
    /// A view drawn by its <see cref="PaintSurface"/> handlers. Each paint gets the same surface as
    /// the one before while the size stays, so old pixels remain until a handler clears them; the
    /// canvas starts each paint with no transform or clip. A view without size is not painted.
    /// </summary>
    public class SKCanvasView : View
    {
        private readonly object surfaceLock = new object();
        private SKSurface surface;
        private SKImageInfo surfaceInfo;

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        /// <summary>
        /// Size in pixels of the surface of the last paint.
        /// </summary>
        public SKSize CanvasSize { get; private set; }

        /// <summary>
        /// What the last paint left on the surface; null before the first paint.
        /// </summary>
        public SKImage LastSnapshot { get; private set; }

        /// <summary>
        /// Repaints now when called on the main thread, otherwise soon on it.
        /// </summary>
        public void InvalidateSurface()
        {
            if (Device.IsInvokeRequired)
            {
                Device.BeginInvokeOnMainThread(Paint);
            }
            else
            {
                Paint();
            }
        }

        protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            PaintSurface?.Invoke(this, e);
        }

        /// <summary>
        /// A laid-out view is painted, as a platform view is drawn after a layout.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            InvalidateSurface();
        }

        private void Paint()
        {
            var scale = Device.Info.ScalingFactor;
            var pixelWidth = (int)Math.Round(Width * scale);
            var pixelHeight = (int)Math.Round(Height * scale);
            if (pixelWidth <= 0 || pixelHeight <= 0)
            {
                return;
            }

            lock (surfaceLock)
            {
                if (surface == null || surfaceInfo.Width != pixelWidth || surfaceInfo.Height != pixelHeight)
                {
                    surface?.Dispose();
                    surfaceInfo = new SKImageInfo(pixelWidth, pixelHeight, SKImageInfo.PlatformColorType, SKAlphaType.Premul);
                    surface = SKSurface.Create(surfaceInfo);
                }

                CanvasSize = new SKSize(pixelWidth, pixelHeight);
                var canvas = surface.Canvas;
                var saveCount = canvas.Save();
                try
                {
                    OnPaintSurface(new SKPaintSurfaceEventArgs(surface, surfaceInfo));
                }
                finally
                {
                    canvas.RestoreToCount(saveCount);
                    canvas.Flush();
                    LastSnapshot = surface.Snapshot();
                }
            }
        }
    }

    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }

        public SKImageInfo Info { get; }
    }

    /// <summary>
    /// Conversions between SkiaSharp and Forms types.
    /// </summary>
    public static class Extensions
    {
        public static Rectangle ToFormsRect(this SKRect rect)
        {
            return new Rectangle(rect.Left, rect.Top, rect.Width, rect.Height);
        }

        public static Rectangle ToFormsRect(this SKRectI rect)
        {
            return new Rectangle(rect.Left, rect.Top, rect.Width, rect.Height);
        }
    }
}
