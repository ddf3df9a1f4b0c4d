/*
 * Implements the conference-screen overlay on three canvases: a background, freehand annotations
 * and pointer annotations, using a ConferenceViewModel as BindingContext and an IConferenceLayout
 * for the main view rectangle. The background shows the frozen local or remote frame stretched
 * over that rectangle. The annotation and pointer layers are clipped to the same rectangle and
 * delegate to the base helpers. AR trackables are drawn over the paths. The UI layer draws
 * nothing, so no color picker appears. Touches reach the base handler through a capturing
 * TouchEffect.
 */
using System.Diagnostics.CodeAnalysis;
using GalaSoft.MvvmLight.Ioc;
using SelmeVex.TeleService.RequesterClient.Core.Helper;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Core.Model;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Conference;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Interaction;
using SelmeVex.TeleService.RequesterClient.Forms.Interaction;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Annotations
{
    public partial class ConferenceAnnotationView : AnnotationView
    {
        /// <summary>
        /// MainViewSizeUncut from this layout is treated as a DIP rectangle and converted with
        /// FromDIP wherever it is used.
        /// </summary>
        private readonly IConferenceLayout conferenceLayout;

        public ConferenceAnnotationView()
        {
            InitializeComponent();

            conferenceLayout = SimpleIoc.Default.GetInstance<IConferenceLayout>();

            // The base OnTouchEffectAction handles every touch, so line or pointer behavior
            // follows the view model's mode.
            var touchEffect = new TouchEffect { Capture = true };
            touchEffect.TouchAction += OnTouchEffectAction;
            Effects.Add(touchEffect);
        }

        /// <summary>
        /// Nothing to invalidate, since DrawUI paints nothing.
        /// </summary>
        public override void RefreshUICanvas(object sender, System.EventArgs args)
        {
        }

        public override void RefreshAnnotationCanvas(object sender, System.EventArgs args)
        {
            AnnotationCanvas.InvalidateSurface();
        }

        public override void RefreshPointerAnnotationsCanvas(object sender, System.EventArgs args)
        {
            PointerAnnotationCanvas.InvalidateSurface();
        }

        public override void RefreshBackgroundCanvas(object sender, System.EventArgs args)
        {
            BackgroundCanvas.InvalidateSurface();
        }

        /// <summary>
        /// The canvas is cleared before the binding check, so a stale frame never stays on screen.
        /// Scaling is set here from the background canvas; the other two layers use FromDIP without
        /// setting it themselves. A frozen local frame takes precedence over a frozen remote one.
        /// When neither is frozen, the layer is only cleared and clipped.
        /// </summary>
        protected override void DrawBackground(
            object sender,
            SKPaintSurfaceEventArgs args)
        {
            if (args == null)
            {
                return;
            }

            var canvas = args.Surface.Canvas;
            canvas.Clear();

            SetDIPScaling(BackgroundCanvas, args.Info);

            if (!(BindingContext is ConferenceViewModel conferenceViewModel))
            {
                return;
            }

            if (conferenceViewModel.IsLocalStreamFrozen)
            {
                DrawImage(canvas, conferenceViewModel.LocalFrameFrozen, conferenceLayout.MainViewSizeUncut);
            }
            else if (conferenceViewModel.IsRemoteStreamFrozen)
            {
                DrawImage(canvas, conferenceViewModel.RemoteFrameFrozen, conferenceLayout.MainViewSizeUncut);
            }
            else
            {
                canvas.ClipRect(SKRect.Create(0, 0, BackgroundCanvas.CanvasSize.Width, BackgroundCanvas.CanvasSize.Height), SKClipOperation.Intersect);
            }
        }

        /// <summary>
        /// Clipping to the main view rectangle in pixels cuts off pointers outside it. The base
        /// helper then clears again, draws the pointers and keeps the animation loop running.
        /// </summary>
        protected override void DrawPointerAnnotations(
            object sender,
            SKPaintSurfaceEventArgs args)
        {
            if (args == null)
            {
                return;
            }

            var canvas = args.Surface.Canvas;
            canvas.Clear();

            canvas.ClipRect(SKRect.Create(
                conferenceLayout.MainViewSizeUncut.Left.FromDIP(),
                conferenceLayout.MainViewSizeUncut.Top.FromDIP(),
                conferenceLayout.MainViewSizeUncut.Width.FromDIP(),
                conferenceLayout.MainViewSizeUncut.Height.FromDIP()), SKClipOperation.Intersect);

            DrawPointerAnnotations(canvas);
        }

        /// <summary>
        /// Paths are drawn before AR annotations, so AR markers appear on top of them, both within
        /// the main view rectangle.
        /// </summary>
        protected override void DrawAnnotations(
            object sender,
            SKPaintSurfaceEventArgs args)
        {
            if (args == null)
            {
                return;
            }

            var canvas = args.Surface.Canvas;
            canvas.Clear();

            canvas.ClipRect(SKRect.Create(
                conferenceLayout.MainViewSizeUncut.Left.FromDIP(),
                conferenceLayout.MainViewSizeUncut.Top.FromDIP(),
                conferenceLayout.MainViewSizeUncut.Width.FromDIP(),
                conferenceLayout.MainViewSizeUncut.Height.FromDIP()), SKClipOperation.Intersect);

            DrawAnnotations(canvas);
            DrawArAnnotations(canvas);
        }

        protected override void DrawUI(
            object sender,
            SKPaintSurfaceEventArgs args)
        {
        }

        /// <summary>
        /// Each edge of the DIP rectangle is converted on its own, and DrawBitmap stretches the
        /// whole bitmap to fill the result.
        /// </summary>
        private void DrawImage(SKCanvas canvas, SKBitmap image, SKRectI position)
        {
            // the canvas is in DIP, not in pixels, so we need to transform every value
            var targetPosition = new SKRect(
                position.Left.FromDIP(),
                position.Top.FromDIP(),
                position.Right.FromDIP(),
                position.Bottom.FromDIP()
            );

            canvas.DrawBitmap(image, targetPosition);
        }

        /// <summary>
        /// Trackables are copied with ToArray before drawing. The radius of 20 DIP is converted to
        /// pixels, and the paint is disposed as soon as drawing ends.
        /// </summary>
        private void DrawArAnnotations(SKCanvas canvas)
        {
            if (!(BindingContext is ConferenceViewModel conferenceViewModel)
                || canvas == null
                || conferenceViewModel.ArTrackables == null
                // don't draw own ar annotations on ios
                || conferenceViewModel.IsArModeActiveLocally && Device.RuntimePlatform == "iOS")
                return;

            var radius = 20.FromDIP();
            using (var paint = conferenceViewModel.PaintFromColor(SKColors.Empty))
            {
                AnnotationHelper.DrawArAnnotations(canvas, conferenceViewModel.ArTrackables.ToArray(), radius, paint);
            }
        }
    }
}
