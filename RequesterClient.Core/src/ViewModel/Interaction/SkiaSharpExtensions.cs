using System;
using System.Threading.Tasks;
using SkiaSharp;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Interaction
{
    public static class SkiaSharpExtensions
    {
        /// <summary>
        /// Ratio of DIP to pixels; until SetDIPScaling runs it is 0, so FromDIP returns infinity.
        /// </summary>
        public static double DipFactor { get; private set; }

        /// <summary>
        /// Gets an awaitable task indicating whether the DIP Scaling is initialized and available.
        /// </summary>
        public static Task<bool> Initialization => InitializationTCS.Task;
        private static readonly TaskCompletionSource<bool> InitializationTCS = new TaskCompletionSource<bool>();

        /// <summary>
        /// Sets the DIP scaling.
        /// </summary>
        /// <param name="deviceIndependentWidth">The device.</param>
        /// <param name="deviceIndependentHeight">The device.</param>
        /// <param name="pixelWidth">The pixel.</param>
        /// <param name="pixelHeight">The pixel.</param>
        public static void SetDIPScaling(double deviceIndependentWidth, double deviceIndependentHeight,
            float pixelWidth, float pixelHeight)
        {
            // either of them can be < 0 to not change the factor for some view rotations
            if (deviceIndependentWidth < 0 || deviceIndependentHeight < 0)
            {
                return;
            }

            // average them - do not only use width to never distort circles and arcs, because they will never be elliptic again!
            DipFactor = ((deviceIndependentWidth / pixelWidth) + (deviceIndependentHeight / pixelHeight)) / 2;
            // Only the first valid call completes the task; later calls just update the factor.
            if (!Initialization.IsCompleted)
            {
                InitializationTCS.TrySetResult(true);
            }
        }

        public static float FromDIP(this int dip) => (float) (dip / DipFactor);
        public static float FromDIP(this float dip) => (float) (dip / DipFactor);
        public static float FromDIP(this double dip) => (float) (dip / DipFactor);

        public static float ToDIP(this float pixels) => (float) (pixels * DipFactor);

        /// <summary>
        /// From SkiaSharp docs: "Our basic API does not use units of physical pixels. Devices pixels are too small
        ///         for applications to work with reasonably, so SkiaSharp uses what can be thought of as logical
        ///         pixels that become non-square when the display changes.
        ///         There are actually 96 non-square pixels per logical inch. This unit is more convenient for
        ///         specifying sizes that are usually thought of in physical sizes. This unit is the default unit when
        ///         drawing."
        /// </summary>
        public static SKPoint ToDIP(this SKPoint pointInPixelCoordinates) =>
            new SKPoint(ToDIP(pointInPixelCoordinates.X), ToDIP(pointInPixelCoordinates.Y));

        public static SKPoint FromDIP(double ptx, double pty) => new SKPoint(FromDIP(ptx), FromDIP(pty));

        public static SKColor ColorFromString(string colorString)
        {
            // Unparsable input yields SKColor.Empty, which callers check for.
            return SKColor.TryParse(colorString, out var color) ? color : SKColor.Empty;
        }

        public static void DrawCircle(this SKCanvas canvas, double radius, double centerX, double centerY, SKColor color)
        {
            canvas.DrawCircle(centerX.FromDIP(), centerY.FromDIP(), radius.FromDIP(), new SKPaint
            {
                Color = color,
                IsAntialias = true
            });
        }

        public static void DrawAnimatedPointer(this SKCanvas canvas, SKPoint center, SKColor color, int circlesCount,
            int centerRadius, int baseRadius, double elapsedAnimationTime)
        {
            // Only the fractional part of the elapsed seconds is used, so the animation repeats
            // every second and the opacity fades from full to zero within each cycle.
            var animationTimeFactor = (float) (elapsedAnimationTime % 1.0);
            // instance it outside the loop, so we don't re-create it all the time
            var paint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = color.WithAlpha((byte) ((255f) * (1f - animationTimeFactor))),
                StrokeWidth = (baseRadius.FromDIP() / 3f), 
                IsAntialias = true
            };

            // the center point
            canvas.DrawPoint(center, color);
            canvas.DrawCircle(center, centerRadius.FromDIP(), paint);

            // Example: with 3 circles the step is 0.2475, so at factor 0.5 Ceiling gives 3
            // circles; the count is capped at circlesCount.
            var circleTimeStep = 0.99 / (circlesCount + 1);
            var visibleCircles = Convert.ToInt32(Math.Ceiling(animationTimeFactor / circleTimeStep));
            visibleCircles = visibleCircles > circlesCount ? circlesCount : visibleCircles;

            for (var i = 0; i < visibleCircles; i++)
            {
                // Every ring grows with the same factor, spaced by baseRadius; ring i sits at (i +
                // 1) times that growth beyond the centre radius.
                var radius = centerRadius.FromDIP() + baseRadius.FromDIP() * (animationTimeFactor * (i + 1));
                paint.Color = paint.Color.WithAlpha((byte)((255f) * (1f - animationTimeFactor)));
                canvas.DrawCircle(center, radius, paint);
            }
        }

        public static void DrawCircleWithBorder(this SKCanvas canvas, double radius, double borderRadius, double centerX,
            double centerY, SKColor color, SKColor borderColor)
        {
            DrawCircle(canvas, radius, centerX, centerY, borderColor);
            // The fill is drawn over the border circle, leaving a ring borderRadius wide; if
            // borderRadius is at least radius, the fill gets a zero or negative radius.
            DrawCircle(canvas, radius - borderRadius, centerX, centerY, color);
        }
    }
}
