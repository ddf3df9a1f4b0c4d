/*
 * Provides the base for annotation overlays whose BindingContext is an InteractionViewModel:
 * touches are routed by the view model's Mode to freehand line drawing or pointer placement, and
 * shared helpers paint paths, animated pointers and a three-color picker on SkiaSharp canvases
 * that subclasses supply. Subclasses implement the Refresh methods to invalidate their canvases
 * and the Draw handlers to paint them, usually by calling these helpers. Pointer animation keeps
 * shared state in a stopwatch and an elapsed time. Drawing pointers starts a loop that keeps
 * invalidating the pointer canvas, and each redraw reads the updated time, until the view model
 * has no pointers left.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Interaction;
using SelmeVex.TeleService.RequesterClient.Forms.Interaction;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Annotations
{
    public abstract class AnnotationView : Grid
    {
        /// <summary>
        /// Resolved from the SimpleIoc container only on first access, so an ILogger needs to be
        /// registered only by the time something is logged, not when the view is constructed.
        /// </summary>
        protected Lazy<ILogger> Logger { get; } = new Lazy<ILogger>(() => GalaSoft.MvvmLight.Ioc.SimpleIoc.Default.GetInstance<ILogger>().Tag(nameof(AnnotationView)));

        /// <summary>
        /// The Refresh methods use the (sender, EventArgs) shape so they can be subscribed as event
        /// handlers; the animation loop also calls RefreshPointerAnnotationsCanvas directly.
        /// </summary>
        public abstract void RefreshBackgroundCanvas(object sender, EventArgs args);

        public abstract void RefreshAnnotationCanvas(object sender, EventArgs args);

        public abstract void RefreshPointerAnnotationsCanvas(object sender, EventArgs args);

        public abstract void RefreshUICanvas(object sender, EventArgs args);

        protected abstract void DrawBackground(
            object sender,
            SKPaintSurfaceEventArgs args);

        protected abstract void DrawAnnotations(
            object sender,
            SKPaintSurfaceEventArgs args);

        protected abstract void DrawPointerAnnotations(
            object sender,
            SKPaintSurfaceEventArgs args);

        protected abstract void DrawUI(
            object sender,
            SKPaintSurfaceEventArgs args);

        /// <summary>
        /// Touches are ignored unless BindingContext is an InteractionViewModel, and modes other
        /// than Line and Pointer fall through the switch with no effect.
        /// </summary>
        protected virtual async void OnTouchEffectAction(
            object sender,
            TouchActionEventArgs args)
        {
            var viewModel = BindingContext as InteractionViewModel;

            if (viewModel is null)
            {
                return;
            }

            // if the annotationView deriving class prevents the touch, we break
            if (await OnTouch(args))
            {
                return;
            }

            switch (viewModel.Mode)
            {
                case AnnotationMode.Line:
                    OnLineAnnotation(args);
                    break;

                case AnnotationMode.Pointer:
                    OnPointerAnnotation(args);
                    break;
            }
        }

        /// <summary>
        /// The canvas is cleared before the empty check, so the redraw after the last pointer is
        /// removed leaves the layer blank. Each pointer is drawn at the current
        /// elapsedAnimationTime, which is what makes successive redraws animate.
        /// </summary>
        protected void DrawPointerAnnotations(SKCanvas canvas)
        {
            canvas.Clear();

            var viewModel = BindingContext as InteractionViewModel;
            if (viewModel?.Pointers == null
                || !viewModel.Pointers.Any())
            {
                return;
            }

            foreach (var pointer in viewModel.Pointers)
            {
                if (pointer == null)
                {
                    continue;
                }

                canvas.DrawAnimatedPointer(pointer.Item1, pointer.Item2, 2, 5, 30, elapsedAnimationTime);
            }

            // This is called on every redraw, but it returns at once while the stopwatch runs, so
            // only one loop exists at a time.
            RunPointerAnimationLoop();
        }

        /// <summary>
        /// The canvas is not cleared here; callers clear it first. If enumerating or drawing
        /// throws, the error is logged and the remaining paths are skipped for this frame instead
        /// of the paint handler failing.
        /// </summary>
        protected void DrawAnnotations(SKCanvas canvas)
        {
            if (!(BindingContext is InteractionViewModel viewModel) || canvas == null)
            {
                return;
            }

            try
            {
                foreach (var path in viewModel.AnnotationPaths)
                {
                    canvas.DrawPath(path.Item1, path.Item2);
                }
            }
            catch (Exception e)
            {
                Logger.Value.Error("Failed to draw annotations", e);
            }
        }

        /// <summary>
        /// Draws only in Line mode when color choice is allowed: the picker, then a dark circle
        /// holding the current paint color, placed 40 units in from the bottom-right corner of the
        /// UI canvas.
        /// </summary>
        protected void DrawInterface(
            SKCanvas canvas,
            SKCanvasView uiCanvas)
        {
            if (!(BindingContext is InteractionViewModel viewModel)
                || viewModel.Mode != AnnotationMode.Line
                || !viewModel.CanChooseColor)
                return;

            var right = uiCanvas.Width;
            var bottom = uiCanvas.Height;

            DrawColorPicker(canvas, right, bottom);

            canvas.DrawCircle(20, right - 40, bottom - 40, SKColors.Black.WithAlpha(180));
            canvas.DrawCircle(8, right - 40, bottom - 40, viewModel.Paint.Color);
        }

        /// <summary>
        /// The selected swatch is found by comparing the string forms of the colors. For example,
        /// with bottom = 600 the blue, green and orange swatches sit at y = 362, 428 and 494, all
        /// at x = right - 40. The bar runs from 362 to 494.5. The selected swatch grows from 8 to
        /// 10 and gets a translucent white halo of 20.
        /// </summary>
        protected void DrawColorPicker(SKCanvas canvas, double right, double bottom)
        {
            var viewModel = BindingContext as InteractionViewModel;
            var paintColorString = viewModel?.Paint.Color.ToString();

            // The string is null only when there is no InteractionViewModel; blue is then treated
            // as the selected color.
            if (paintColorString == null)
            {
                viewModel?.SetColor("#FF1ED8F5");
                paintColorString = "#FF1ED8F5";
            }

            var isOrangeSelected = paintColorString.Equals(SkiaSharpExtensions.ColorFromString("#FFFF833D").ToString());
            var isGreenSelected = paintColorString.Equals(SkiaSharpExtensions.ColorFromString("#FF00FF30").ToString());
            var isBlueSelected = paintColorString.Equals(SkiaSharpExtensions.ColorFromString("#FF1ED8F5").ToString());

            DrawColorPickerBackground(canvas, right - 32 - 8, 56, bottom - 60 - 178, bottom - 60 - (17.5 + 28));
            canvas.DrawCircleWithBorder(isBlueSelected ? 10 : 8, 2, right - 8 - 32, bottom - 60 - 178, SkiaSharpExtensions.ColorFromString("#FF1ED8F5"), SKColors.White);
            canvas.DrawCircleWithBorder(isGreenSelected ? 10 : 8, 2, right - 8 - 32, bottom - 60 - 112, SkiaSharpExtensions.ColorFromString("#FF00FF30"), SKColors.White);
            canvas.DrawCircleWithBorder(isOrangeSelected ? 10 : 8, 2, right - 8 - 32, bottom - 60 - 46, SkiaSharpExtensions.ColorFromString("#FFFF833D"), SKColors.White);

            // the white border around the selected color
            var borderColor = new SKColor(255, 255, 255, 102);

            // int.MinValue marks "no palette color matched", so a custom paint color gets no halo
            // and no enlarged swatch.
            var offset = isOrangeSelected ? 46 : isGreenSelected ? 112 : isBlueSelected ? 178 : int.MinValue;
            if (offset != int.MinValue)
            {
                canvas.DrawCircle(20, right - 8 - 32, bottom - 60 - offset, borderColor);
            }
        }

        /// <summary>
        /// Passes the view's size in Xamarin units together with the surface's size in pixels. This
        /// runs before FromDIP conversions are used on that surface.
        /// </summary>
        protected void SetDIPScaling(SKCanvasView canvasView, SKImageInfo imageInfo)
        {
            var width = canvasView.Width;
            var height = canvasView.Height;

            SkiaSharpExtensions.SetDIPScaling(width, height, imageInfo.Size.Width, imageInfo.Size.Height);
        }

        /// <summary>
        /// The bar is a single vertical line with round caps, so its stroke width is the bar's
        /// width. The caps extend half that width past top and bottom, which is 28 for the picker's
        /// width of 56.
        /// </summary>
        protected void DrawColorPickerBackground(SKCanvas canvas, double centerX, double width, double top, double bottom)
        {
            var barPaint = new SKPaint
            {
                Color = SKColors.Black.WithAlpha(180),
                StrokeCap = SKStrokeCap.Round,
                StrokeWidth = width.FromDIP(),
                Style = SKPaintStyle.Stroke,
                IsAntialias = true
            };

            var barPath = new SKPath();
            barPath.MoveTo(centerX.FromDIP(), top.FromDIP());
            barPath.LineTo(centerX.FromDIP(), bottom.FromDIP());

            canvas.DrawPath(barPath, barPaint);
        }

        /// <summary>
        /// The view model is not null-checked here; OnTouchEffectAction has already checked it
        /// before calling. The touch Id keeps each finger's line separate, so several lines can be
        /// drawn at once.
        /// </summary>
        protected virtual void OnLineAnnotation(
            TouchActionEventArgs args,
            float? strokeWidth = null)
        {
            var viewModel = BindingContext as InteractionViewModel;

            switch (args.Type)
            {
                case TouchActionType.Pressed:
                    viewModel.StartNewLine(args.Id, args.Location.X, args.Location.Y, null, strokeWidth, true);
                    break;
                case TouchActionType.Moved:
                    viewModel.AddPointToLine(args.Id, args.Location.X, args.Location.Y, true);
                    break;
                case TouchActionType.Released:
                    viewModel.EndLine(args.Id, true);
                    break;
                case TouchActionType.Cancelled:
                    viewModel.CancelLine(args.Id, false);
                    break;
            }
        }

        /// <summary>
        /// By default no touch is consumed; an override returns true to stop mode-based handling
        /// for that touch.
        /// </summary>
        protected virtual Task<bool> OnTouch(TouchActionEventArgs args) => Task.FromResult(false);

        /// <summary>
        /// Only a press adds a pointer; move, release and cancel are ignored in Pointer mode.
        /// </summary>
        private void OnPointerAnnotation(
            TouchActionEventArgs args)
        {
            var viewModel = BindingContext as InteractionViewModel;
            if (args.Type == TouchActionType.Pressed)
            {
                viewModel.AddPointer(args.Location.X, args.Location.Y, null, true);
            }
        }

        /// <summary>
        /// The stopwatch's running state also serves as the guard against starting a second
        /// animation loop.
        /// </summary>
        private readonly Stopwatch animationStopwatch = new Stopwatch();
        private double elapsedAnimationTime;

        /// <summary>
        /// Every 30 ms or so the loop stores the elapsed seconds and then invalidates the pointer
        /// canvas, whose redraw reads that value. Once Pointers is empty, a final refresh clears
        /// the layer, and the time resets to 0 so the next animation starts fresh. The view model
        /// is captured once, so a BindingContext change during the loop keeps polling the old one.
        /// </summary>
        private async void RunPointerAnimationLoop()
        {
            if (animationStopwatch.IsRunning)
            {
                return;
            }
            if (!(BindingContext is InteractionViewModel viewModel))
            {
                return;
            }

            animationStopwatch.Start();
            while (viewModel.Pointers.Any())
            {
                elapsedAnimationTime = animationStopwatch.Elapsed.TotalSeconds;
                RefreshPointerAnnotationsCanvas(this, new EventArgs());
                await Task.Delay(TimeSpan.FromMilliseconds(30));
            }

            RefreshPointerAnnotationsCanvas(this, new EventArgs());
            animationStopwatch.Stop();
            animationStopwatch.Reset();
            elapsedAnimationTime = 0.0;
        }
    }
}
