/*
 * Shows an image for annotation, with four SkiaSharp canvases stacked as children: the image, the
 * drawn annotations, the pointer annotations and the UI on top. Each canvas is repainted on its
 * own through the Refresh handlers, so changing one layer doesn't redraw the others. ImageChanged
 * stores the bitmap and asks for a background repaint. DrawBackground fits the image to the canvas
 * and scales it by ZoomLevel, then works out which part of the image is visible and publishes it
 * as CroppedRect. Touches go through a TouchEffect to OnTouchEffectAction.
 */
using System;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Media;
using SelmeVex.TeleService.RequesterClient.Forms.Interaction;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Annotations
{
    /// <summary>
    /// Annotation view of the image preview: the image fitted into the view and scaled by
    /// ZoomLevel around its centre, then the drawn lines, pointers and the colour picker.
    /// </summary>
    public class MediaAnnotationView : AnnotationView
    {
        /// <summary>
        /// Defaults to 1, the plain fitted size. A change repaints only the background, and that
        /// repaint also recomputes CroppedRect.
        /// </summary>
        public static readonly BindableProperty ZoomLevelProperty =
            BindableProperty.Create(nameof(ZoomLevel), typeof(double), typeof(MediaAnnotationView), 1d,
                propertyChanged: (bindable, oldValue, newValue) => ((MediaAnnotationView)bindable).backgroundCanvas.InvalidateSurface());

        /// <summary>
        /// The canvases are added to Children in this order, so each later layer draws over the
        /// earlier ones.
        /// </summary>
        private readonly SKCanvasView backgroundCanvas = new SKCanvasView();
        private readonly SKCanvasView annotationCanvas = new SKCanvasView();
        private readonly SKCanvasView pointerAnnotationCanvas = new SKCanvasView();
        private readonly SKCanvasView uiCanvas = new SKCanvasView();

        /// <summary>
        /// Null until ImageChanged gives an image; while it is null the background stays cleared.
        /// </summary>
        private SKBitmap bitmap;

        public MediaAnnotationView()
        {
            backgroundCanvas.PaintSurface += DrawBackground;
            annotationCanvas.PaintSurface += DrawAnnotations;
            pointerAnnotationCanvas.PaintSurface += DrawPointerAnnotations;
            uiCanvas.PaintSurface += DrawUI;

            Children.Add(backgroundCanvas);
            Children.Add(annotationCanvas);
            Children.Add(pointerAnnotationCanvas);
            Children.Add(uiCanvas);

            var touchEffect = new TouchEffect { Capture = true };
            touchEffect.TouchAction += OnTouchEffectAction;
            Effects.Add(touchEffect);
        }

        public double ZoomLevel
        {
            get => (double)GetValue(ZoomLevelProperty);
            set => SetValue(ZoomLevelProperty, value);
        }

        /// <summary>
        /// The part of the image the view shows, in image pixels: what sending crops the image to.
        /// </summary>
        public SKRectI CroppedRect { get; private set; }

        public void ImageChanged(object sender, BitmapChangedEventArgs args)
        {
            // A null args clears the image and sets CroppedRect to empty. Otherwise CroppedRect
            // starts as the whole image until the next background paint narrows it.
            bitmap = args?.Bitmap;
            UpdateCroppedRect(bitmap?.Info.Rect ?? SKRectI.Empty);
            backgroundCanvas.InvalidateSurface();
        }

        public override void RefreshBackgroundCanvas(object sender, EventArgs args)
        {
            backgroundCanvas.InvalidateSurface();
        }

        public override void RefreshAnnotationCanvas(object sender, EventArgs args)
        {
            annotationCanvas.InvalidateSurface();
        }

        public override void RefreshPointerAnnotationsCanvas(object sender, EventArgs args)
        {
            pointerAnnotationCanvas.InvalidateSurface();
        }

        public override void RefreshUICanvas(object sender, EventArgs args)
        {
            uiCanvas.InvalidateSurface();
        }

        protected override void DrawBackground(object sender, SKPaintSurfaceEventArgs args)
        {
            if (args == null)
            {
                return;
            }

            var canvas = args.Surface.Canvas;
            canvas.Clear();

            // Set up before the bitmap check, so the canvas gets it even when there is no image.
            SetDIPScaling(backgroundCanvas, args.Info);

            if (bitmap == null)
            {
                return;
            }

            // Fit the image into the canvas keeping its aspect ratio, then scale around the centre.
            var info = args.Info;
            // Example: a 1000x500 canvas, a 2000x2000 image and ZoomLevel 2 give min(0.5, 0.25) *
            // 2 = 0.5. The image is drawn 1000x1000 at (0, -250), so its top and bottom spill past
            // the canvas.
            var scale = Math.Min((float)info.Width / bitmap.Width, (float)info.Height / bitmap.Height) * (float)ZoomLevel;
            var width = bitmap.Width * scale;
            var height = bitmap.Height * scale;
            var target = SKRect.Create((info.Width - width) / 2, (info.Height - height) / 2, width, height);

            canvas.DrawBitmap(bitmap, target);

            // The canvas seen in image pixels, cut to the image.
            var visibleWidth = Math.Min(bitmap.Width, info.Width / scale);
            // For the same numbers the visible part is min(2000, 1000/0.5) = 2000 wide and
            // min(2000, 500/0.5) = 1000 high. That gives the rect (0, 500, 2000, 1000).
            var visibleHeight = Math.Min(bitmap.Height, info.Height / scale);
            UpdateCroppedRect(SKRectI.Round(SKRect.Create((bitmap.Width - visibleWidth) / 2, (bitmap.Height - visibleHeight) / 2, visibleWidth, visibleHeight)));
        }

        private void UpdateCroppedRect(SKRectI rect)
        {
            // Every background paint calls this, so the change notice is raised only when the rect
            // really differs.
            if (CroppedRect != rect)
            {
                CroppedRect = rect;
                OnPropertyChanged(nameof(CroppedRect));
            }
        }

        protected override void DrawAnnotations(object sender, SKPaintSurfaceEventArgs args)
        {
            if (args == null)
            {
                return;
            }

            var canvas = args.Surface.Canvas;
            canvas.Clear();

            // Clears this layer, then hands its canvas to the drawing overload that takes a
            // canvas.
            DrawAnnotations(canvas);
        }

        protected override void DrawPointerAnnotations(object sender, SKPaintSurfaceEventArgs args)
        {
            if (args == null)
            {
                return;
            }

            DrawPointerAnnotations(args.Surface.Canvas);
        }

        protected override void DrawUI(object sender, SKPaintSurfaceEventArgs args)
        {
            if (args == null)
            {
                return;
            }

            var canvas = args.Surface.Canvas;
            canvas.Clear();

            // DrawInterface gets both the canvas and the uiCanvas view it belongs to.
            DrawInterface(canvas, uiCanvas);
        }
    }
}
