/*
 * Draws a full-screen help overlay as a popup: a translucent brand-coloured layer with holes cut
 * around tagged elements, and for targets with help text, a label and a curved arrow. On each
 * paint, GetTargets walks the visual tree from the main page and collects the HelpTarget values
 * attached to elements, filtered by the tag given to the constructor. GetScreenCoordinates turns
 * each of them into screen bounds in DIP. HandleTargetShape then cuts the hole and replaces those
 * bounds with the pixel bounds of the drawn shape. The text pass measures and places the text,
 * picks the closest anchor pair for the arrow, and draws the arrow as an arc on a circle through
 * both ends; because the HelpTarget objects are changed in place, the shape pass must finish
 * before the text pass reads their bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Helper;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Interaction;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using SelmeVex.TeleService.RequesterClient.Forms.Views.Component;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Page = Xamarin.Forms.Page;
using TabbedPage = Xamarin.Forms.TabbedPage;
using ListView = Xamarin.Forms.ListView;
using VisualElement = Xamarin.Forms.VisualElement;
using Application = Xamarin.Forms.Application;
using ScrollView = Xamarin.Forms.ScrollView;
using NavigationPage = Xamarin.Forms.NavigationPage;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.SmartHelp
{
	/// <summary>
	/// Tapping anywhere closes the popup, and it repaints on layout changes. safeAreaInsets and
	/// isLandscape are recomputed at the start of every paint, before the helpers read them.
	/// </summary>
	public class HelpOverlay : PopupPage
	{
		/// <summary>
		/// Gaps in DIP between the arc and the text (tail) and between the arrowhead and the target
		/// (tip). Both are converted to degrees on the guide circle while painting.
		/// </summary>
		private const int ArrowTailPaddingDip = 8;
		private const int ArrowTipPaddingDip = 8;

		/// <summary>
		/// Shared by all instances and loaded once, from the embedded resource, on first
		/// construction; both text paints use it.
		/// </summary>
		private static SKTypeface font;

		/// <summary>
		/// Compared with each target's OnlyVisibleTag in GetElementTarget; a target whose tag is
		/// null appears for any filter.
		/// </summary>
		private readonly object filterTag;
		private readonly TaskHelper taskHelper = new TaskHelper(true);

		private Thickness safeAreaInsets;
		private bool isLandscape;

		public HelpOverlay(object filterTag)
		{
			// Fades in and out over 300 ms each; the page background is transparent, so only what
			// the canvas paints is visible.
			Animation = new FadeAnimation {DurationIn = 300, DurationOut = 300, EasingIn = Easing.Linear, EasingOut = Easing.Linear};
			this.filterTag = filterTag;

			var canvas = new SKCanvasView {BackgroundColor = Color.Transparent};
			Content = canvas;
			BackgroundColor = Color.Transparent;
			Content.GestureRecognizers.Add(new TapGestureRecognizer {Command = new SafeCommandAsync(() => Navigation.PopPopupAsync())});

			canvas.PaintSurface += HelpOverlay_PaintSurface;
			LayoutChanged += (s, args) =>
			{
				// Every layout change queues a repaint through taskHelper; the task invalidates
				// the surface and then waits 750 ms before it completes, so how bursts of changes
				// combine depends on TaskHelper's queuing.
				taskHelper.EnqueueOrRunTask(async () =>
				{
					canvas.InvalidateSurface();
					await Task.Delay(750);
				});
			};
			if (font == null)
			{
				// Load the custom font used for the help text
				font = SKTypeface.FromStream(GetType().GetTypeInfo().Assembly.GetManifestResourceStream(typeof(FormsAppSetup).Namespace + ".Fonts.Chalkduster.ttf"));
			}
		}

		private void HelpOverlay_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
		{
			var c = e.Surface.Canvas;
			c.Clear();

			SKCanvasView canvasView = (SKCanvasView) sender;
			// Receives the view size in DIP and the surface size in pixels so later FromDIP calls
			// can convert sizes; it must run before any of them.
			SkiaSharpExtensions.SetDIPScaling(canvasView.Width, canvasView.Height, e.Info.Size.Width, e.Info.Size.Height);
			safeAreaInsets = CalculateSafeAreaInsets();
			// Landscape is only considered on phones; tablets use their own offsets and alignments
			// instead.
			isLandscape = Device.Idiom == TargetIdiom.Phone && canvasView.Width > canvasView.Height;

			// Fill background with overlay color
			using (var paint = new SKPaint
			{
				Style = SKPaintStyle.Fill,
				Color = SKColor.Parse(ColorStrings.BrandPrimaryColor).WithAlpha(230)
			})
				c.DrawRect(c.DeviceClipBounds, paint);

			// targetPaint uses the Clear blend mode, so filling a shape with it erases the overlay
			// and lets the page show through. borderPaint outlines the same shape in white, with a
			// discrete path effect that jitters the stroke every 1.5 DIP by 0.4 DIP. textPaint (18
			// DIP) draws the help text and the arrow dashes; textPaint2 (24 DIP) draws only the
			// arrowhead.
			using (var targetPaint = new SKPaint
			{
				Style = SKPaintStyle.Fill,
				Color = new SKColor(0),
				BlendMode = SKBlendMode.Clear,
				IsAntialias = true
			})
			using (var borderPaint = new SKPaint
			{
				Style = SKPaintStyle.Stroke,
				Color = SKColors.White,
				IsAntialias = true,
				StrokeWidth = SkiaSharpExtensions.FromDIP(2),
				PathEffect = SKPathEffect.CreateDiscrete(SkiaSharpExtensions.FromDIP(1.5f), SkiaSharpExtensions.FromDIP(0.4f))

			})
			using (var textPaint = new SKPaint
			{
				Style = SKPaintStyle.Fill,
				Color = SKColors.White,
				IsAntialias = true,
				TextAlign = SKTextAlign.Center,
				TextSize = SkiaSharpExtensions.FromDIP(18),
				Typeface = font
			})
			using (var textPaint2 = new SKPaint
			{
				Style = SKPaintStyle.Fill,
				Color = SKColors.White,
				IsAntialias = true,
				TextAlign = SKTextAlign.Center,
				TextSize = SkiaSharpExtensions.FromDIP(24),
				Typeface = font
			})
			{
				// Bounds are still in DIP here, so they are compared with the view height in DIP.
				// Only targets that overlap the screen vertically are kept; for example, one
				// spanning top -100 to bottom -20 is dropped.
				var targets = GetTargets(Application.Current.MainPage).Select(GetScreenCoordinates).Where(t => t.InternalBounds.Bottom > 0 && t.InternalBounds.Top < canvasView.Height).ToArray();

				// All holes are cut first, because HandleTargetShape rewrites InternalBounds in
				// pixels and the text loop below reads those pixel bounds.
				foreach (var helpTarget in targets)
					HandleTargetShape(helpTarget, c, targetPaint, borderPaint);

				foreach (HelpTarget target in targets)
				{
					// Targets without help text only get a hole.
					if (string.IsNullOrEmpty(target.HelpText))
						continue;

					var targetBounds = target.InternalBounds;
					var textBounds = MeasureMultilineText(target, textPaint);
					textBounds.Bounds = CalculateTextPosition(textBounds.Bounds, targetBounds, target, e.Info.Size);
					// tip lies on the target's bounds, and tail lies on the text's bounds.
					var (tip, tail) = GetArrowTipAndTail(target, targetBounds, textBounds.Bounds);
					using (SKPath guidePath = new SKPath())
					using (SKPath textPath = new SKPath())
					{
						// A radius of 1.5 times the chord D means FindCircles never throws: D² is
						// always below 4·(1.5D)² = 9D², so two centers come back whenever tip and
						// tail differ.
						var guideCircleRadius = SKPoint.Distance(tip, tail) * 1.5f;

						// Find a guide circle center so the distances to arrow tail and head are the same
						var guideCircles = FindCircles(tip, tail, guideCircleRadius);
						// InvertArrowCurve picks the other center, which bends the arc the
						// opposite way.
						var guideCircleCenter = ChooseBestCenter(targetBounds, textBounds.Bounds, guideCircles, target.InvertArrowCurve);
						var guideCircleRect = SKRect.Create(guideCircleCenter.X - guideCircleRadius, guideCircleCenter.Y - guideCircleRadius, 2 * guideCircleRadius, 2 * guideCircleRadius);

						// Angles of arrow tail and tip as seen from the guide circle center
						var startAngle = Math.Atan2(tail.Y - guideCircleCenter.Y, tail.X - guideCircleCenter.X) * 180 / Math.PI;
						// Atan2 yields angles in (-180°, 180°], converted to degrees because Skia
						// arcs take degrees.
						var endAngle = Math.Atan2(tip.Y - guideCircleCenter.Y, tip.X - guideCircleCenter.X) * 180 / Math.PI;

						// Angular width of the arrow head on the guide circle
						SKRect tempRect = SKRect.Empty;
						textPaint2.MeasureText(">", ref tempRect);
						// Converts the glyph width from pixels to degrees of arc: a 12-pixel '>'
						// on a 75-pixel radius spans 12·360/(2π·75) ≈ 9.2°.
						var headAngleWidth = tempRect.Width * 360 / (2 * Math.PI * guideCircleRadius);

						var startArcAngle = (float) startAngle;
						// Goes the shorter way round, so the sweep's magnitude is at most 180°.
						// For example, start 170° and end -170° give a raw difference of -340°,
						// which becomes -sign(-340)·(360−340) = +20°.
						var sweepArcAngle = (float) (Math.Abs(endAngle - startAngle) <= 180 ? endAngle - startAngle : -Math.Sign(endAngle - startAngle) * (360 - Math.Abs(endAngle - startAngle)));

						// Padding lengths are turned into degrees the same way; 16 pixels on a
						// 75-pixel radius is about 12.2°.
						var tailPaddingInDegrees = SkiaSharpExtensions.FromDIP(ArrowTailPaddingDip) * 360 / (2 * Math.PI * guideCircleRadius);
						var tipPaddingInDegrees = SkiaSharpExtensions.FromDIP(ArrowTipPaddingDip) * 360 / (2 * Math.PI * guideCircleRadius);
						// The start moves forward in the sweep direction by the tail padding. The
						// sweep shrinks by both paddings plus the head width, so the arc ends
						// where the head begins and the head stops one tip padding short of the
						// target. For example, a 90° sweep with 12.2° paddings and a 9.2° head
						// leaves 56.4°, starting 12.2° later.
						startArcAngle += (float) (Math.Sign(sweepArcAngle) * tailPaddingInDegrees);
						sweepArcAngle -= (float) (Math.Sign(sweepArcAngle) * (tipPaddingInDegrees + tailPaddingInDegrees + headAngleWidth));

						// Make the arc path by adding an arc to a path: guide circle, start angle and sweep.
						guidePath.AddArc(guideCircleRect, startArcAngle, sweepArcAngle);

						// Draw the help text
						DrawMultiLineText(target, tail, c, textBounds, textPaint);

						SKRect dashTextWidth = SKRect.Empty;
						textPaint.MeasureText("_", ref dashTextWidth);
						// The dash count is the arc length divided by one underscore's width, plus
						// 10. A 56.4° arc on a 75-pixel radius is about 73.8 pixels, so with
						// 9-pixel underscores that gives 8 + 10 = 18 dashes.
						var dashCountForArc = (int) (2 * Math.PI * guideCircleRadius * (Math.Abs(sweepArcAngle) / 360) / dashTextWidth.Width) + 10;
						var dashes = new string('_', dashCountForArc);

						c.DrawTextOnPath(dashes ?? "", guidePath, SKPoint.Empty, textPaint);

						// The head takes the stretch right after the arc's end, one head width
						// long in the sweep direction. Drawing '>' along it turns the glyph with
						// the curve, shifted across the path by half the glyph height.
						textPath.AddArc(guideCircleRect, startArcAngle + sweepArcAngle, (float) (Math.Sign(sweepArcAngle) * headAngleWidth));
						c.DrawTextOnPath(">", textPath, new SKPoint(0, tempRect.Height * .5f), textPaint2);
					}
				}
			}
		}

		/// <summary>
		/// Centers the measured text over the target, applies the configured DIP offset, then pulls
		/// the text back onto the canvas if it straddles an edge. The rect arrives at the origin
		/// from MeasureMultilineText, so the first Offset places it absolutely. For example, a
		/// target center of (200, 300) and 120×40 text give left 140 and top 280; an offset top of
		/// -60 DIP at a scale of 2 then moves top to 160.
		/// </summary>
		private SKRect CalculateTextPosition(SKRect textSize, SKRect targetBounds, HelpTarget helpTarget, SKSizeI canvasSize)
		{
			// Move the text over the target
			textSize.Offset(targetBounds.MidX - textSize.Width / 2, targetBounds.MidY - textSize.Height / 2);

			// Apply the HelpTarget offset
			Thickness offsetInDips;
			// Precedence is: the tablet offset on non-phones when set, then the landscape offset
			// on landscape phones when set, else TextOffset. A default Thickness counts as unset,
			// and only Left and Top are used, as x and y shifts.
			if (Device.Idiom != TargetIdiom.Phone && helpTarget.TextOffsetTablet != default)
				offsetInDips = helpTarget.TextOffsetTablet;
			else
				offsetInDips = isLandscape && helpTarget.TextOffsetLandscape != default 
					? helpTarget.TextOffsetLandscape 
					: helpTarget.TextOffset;
			textSize.Offset(SkiaSharpExtensions.FromDIP(offsetInDips.Left), SkiaSharpExtensions.FromDIP(offsetInDips.Top));

			// Keep the text inside screen bounds
			var scaleAdjustX = textSize.Left < 0 && textSize.Right > 0
				? -textSize.Left
				: textSize.Right > canvasSize.Width && offsetInDips.Left < canvasSize.Width
					? canvasSize.Width - textSize.Right
					: 0;
			// Text straddling the top edge moves down by -Top, and text straddling the bottom edge
			// moves up by its overshoot; text lying wholly outside stays put. The horizontal
			// adjustment above treats the left edge the same way, so a Left of -30 moves the rect
			// 30 pixels right.
			var scaleAdjustY = textSize.Top < 0 && textSize.Bottom > 0
				? -textSize.Top
				: textSize.Bottom > canvasSize.Height && textSize.Top < canvasSize.Height
					? canvasSize.Height - textSize.Bottom
					: 0;
			textSize.Offset(scaleAdjustX, scaleAdjustY);
			return textSize;
		}

		/// <summary>
		/// Tries every anchor pair and returns the shortest one as (tip on the target, tail on the
		/// text); ties keep the first pair found. An alignment of None widens that side's search to
		/// every other enum value, and tablet alignments override on non-phones when set. For
		/// example, text centered above the target yields the text's Bottom and the target's Top.
		/// </summary>
		private Tuple<SKPoint, SKPoint> GetArrowTipAndTail(HelpTarget helpTarget, SKRect target, SKRect textBounds)
		{
			var allEnumValues = Enum.GetValues(typeof(AnchorAlignment)).Cast<AnchorAlignment>().Where(v => v != AnchorAlignment.None).ToArray();
			var alignmentToUse = Device.Idiom != TargetIdiom.Phone && helpTarget.ArrowTailAlignmentTablet.HasValue ? helpTarget.ArrowTailAlignmentTablet.Value : helpTarget.ArrowTailAlignment;
			var headAlignmentToUse = Device.Idiom != TargetIdiom.Phone && helpTarget.ArrowTipAlignmentTablet.HasValue ? helpTarget.ArrowTipAlignmentTablet.Value : helpTarget.ArrowTipAlignment;
			var tailSearchAlignments = alignmentToUse == AnchorAlignment.None ? allEnumValues : new[] {alignmentToUse};
			var headSearchAlignments = headAlignmentToUse == AnchorAlignment.None ? allEnumValues : new[] {headAlignmentToUse};

			float lengthToBeat = float.MaxValue;
			SKPoint pointToThrow = SKPoint.Empty, textPointToThrow = SKPoint.Empty;
			foreach (var targetAnchor in headSearchAlignments)
			{
				var targetPoint = GetAnchorPoint(target, targetAnchor);
				foreach (var textAnchor in tailSearchAlignments)
				{
					var textPoint = GetAnchorPoint(textBounds, textAnchor);
					var distance = SKPoint.Distance(targetPoint, textPoint);
					if (distance < lengthToBeat)
					{
						lengthToBeat = distance;
						pointToThrow = targetPoint;
						textPointToThrow = textPoint;
					}
				}
			}

			return Tuple.Create(pointToThrow, textPointToThrow);
		}

		/// <summary>
		/// Maps an alignment to an edge midpoint or a corner of the rect; None and any unlisted
		/// value fall back to the center.
		/// </summary>
		private SKPoint GetAnchorPoint(SKRect target, AnchorAlignment alignment)
		{
			switch (alignment)
			{
				case AnchorAlignment.Left:
					return new SKPoint(target.Left, target.MidY);
				case AnchorAlignment.TopLeft:
					return new SKPoint(target.Left, target.Top);
				case AnchorAlignment.Top:
					return new SKPoint(target.MidX, target.Top);
				case AnchorAlignment.TopRight:
					return new SKPoint(target.Right, target.Top);
				case AnchorAlignment.Right:
					return new SKPoint(target.Right, target.MidY);
				case AnchorAlignment.BottomRight:
					return new SKPoint(target.Right, target.Bottom);
				case AnchorAlignment.Bottom:
					return new SKPoint(target.MidX, target.Bottom);
				case AnchorAlignment.BottomLeft:
					return new SKPoint(target.Left, target.Bottom);
				default:
					return new SKPoint(target.MidX, target.MidY);
			}
		}

		/// <summary>
		/// Draws the hole for one target and, when HasBorder is set, draws the same shape again as
		/// a white outline. Bounds arrive in DIP and padding shrinks them (negative padding grows
		/// them). Afterwards InternalBounds holds the pixel rect that the arrow aims at.
		/// </summary>
		private void HandleTargetShape(HelpTarget helpTarget, SKCanvas canvas, SKPaint targetPaint, SKPaint borderPaint)
		{
			var internalRect = SKRect.Create(
				SkiaSharpExtensions.FromDIP(helpTarget.InternalBounds.Left) + SkiaSharpExtensions.FromDIP(helpTarget.Padding.Left),
				SkiaSharpExtensions.FromDIP(helpTarget.InternalBounds.Top) + SkiaSharpExtensions.FromDIP(helpTarget.Padding.Top),
				SkiaSharpExtensions.FromDIP(helpTarget.InternalBounds.Width) - SkiaSharpExtensions.FromDIP(helpTarget.Padding.HorizontalThickness),
				SkiaSharpExtensions.FromDIP(helpTarget.InternalBounds.Height) - SkiaSharpExtensions.FromDIP(helpTarget.Padding.VerticalThickness));

			var inflatedRect = internalRect;
			// The clear fill always comes first, so the outline is drawn over the edge of the
			// cut-out.
			foreach (var borderPaintCurrent in helpTarget.HasBorder ? new[] { targetPaint, borderPaint } : new[] { targetPaint })
			{
				switch (helpTarget.TargetShape)
				{
					case HelpTargetShape.Oval:
						canvas.DrawOval(internalRect.MidX, internalRect.MidY, internalRect.Width / 2, internalRect.Height / 2, borderPaintCurrent);
						break;
					case HelpTargetShape.BoundingOval:
						// Radii of width/√2 and height/√2 give the ellipse through the rect's
						// corners, so the whole rect fits inside it.
						canvas.DrawOval(internalRect.MidX, internalRect.MidY, (float) (internalRect.Width / Math.Sqrt(2)), (float) (internalRect.Height / Math.Sqrt(2)), borderPaintCurrent);
						inflatedRect = SKRect.Inflate(internalRect, (float) (1 / Math.Sqrt(2)), (float) (1 / Math.Sqrt(2)));
						break;
					case HelpTargetShape.Rectangle:
						canvas.DrawRoundRect(internalRect, SkiaSharpExtensions.FromDIP(helpTarget.CornerRadius), SkiaSharpExtensions.FromDIP(helpTarget.CornerRadius), borderPaintCurrent);
						break;
					case HelpTargetShape.Circle:
						// Circle and Square use the shorter side, centered; for example, 100×60
						// gives a radius of 30 or a 60×60 square.
						float radius = Math.Min(internalRect.Width, internalRect.Height) / 2;
						canvas.DrawOval(internalRect.MidX, internalRect.MidY, radius, radius, borderPaintCurrent);
						inflatedRect = SKRect.Create(internalRect.MidX - radius, internalRect.MidY - radius, radius * 2, radius * 2);
						break;
					case HelpTargetShape.Square:
						var quadrantSize = Math.Min(internalRect.Width, internalRect.Height);
						inflatedRect = SKRect.Create(internalRect.MidX - quadrantSize / 2, internalRect.MidY - quadrantSize / 2, quadrantSize, quadrantSize);
						canvas.DrawRoundRect(inflatedRect, SkiaSharpExtensions.FromDIP(helpTarget.CornerRadius), SkiaSharpExtensions.FromDIP(helpTarget.CornerRadius), borderPaintCurrent);
						break;
					default:
						// Shape values without a case throw.
						throw new ArgumentOutOfRangeException();
				}
			}

			// From here on InternalBounds holds pixels, not DIP; GetScreenCoordinates sets it
			// again on the next paint before this method runs.
			helpTarget.InternalBounds = inflatedRect;
		}

		private TextBounds MeasureMultilineText(HelpTarget target, SKPaint textPaint)
		{
			var lines = target.HelpText.Split('\n');
			var measuredLines = new TextBounds {Lines = new List<Tuple<string, SKRect>>(lines.Length)};
			float maxWidth = 0;
			float totalHeight = 0;
			foreach (var line in lines)
			{
				var currentLineStr = line.Trim('\r', ' ');
				var lineBounds = SKRect.Empty;
				textPaint.MeasureText(currentLineStr, ref lineBounds);
				maxWidth = Math.Max(maxWidth, lineBounds.Width);
				totalHeight += lineBounds.Height;
				measuredLines.Lines.Add(Tuple.Create(currentLineStr, lineBounds));
			}

			measuredLines.Bounds = SKRect.Create(0, 0, maxWidth, totalHeight);
			return measuredLines;
		}

		/// <summary>
		/// Each line is centered on the text rect's middle, with its baseline two thirds of the way
		/// down its measured height, and lines stack by those heights. Rotation pivots on the arrow
		/// tail so the tail stays attached. Because SetMatrix replaces the previous matrix, the
		/// reset afterwards leaves the arrow unrotated.
		/// </summary>
		private void DrawMultiLineText(HelpTarget helpTarget, SKPoint tail, SKCanvas canvas, TextBounds textBounds, SKPaint textPaint)
		{
			float lineOffsetY;
			var textRect = textBounds.Bounds;
			lineOffsetY = textRect.Top;

			// Rotate the canvas around the arrow tail
			canvas.SetMatrix(SKMatrix.MakeRotationDegrees((float) helpTarget.TextRotation, tail.X, tail.Y));

			// Draw each line separately
			foreach (var (fullLine, lineSize) in textBounds.Lines)
			{
				canvas.DrawText(fullLine, new SKPoint(textRect.MidX, lineOffsetY + lineSize.Height * 2f / 3), textPaint);
				lineOffsetY += lineSize.Height;
			}

			// Reset canvas transformations
			canvas.ResetMatrix();
		}

		/// <summary>
		/// Returns the centers of circles with the given radius through p and q. It throws when the
		/// points are more than a diameter apart, returns the midpoint at exactly a diameter, and
		/// otherwise returns two centers mirrored across the chord. For example, p (0,0), q (30,40)
		/// and radius 75 give midpoint (15,20), Hr = √(5625−625) ≈ 70.71, offsets (42.43, 56.57),
		/// and centers (-41.57, 62.43) and (71.57, -22.43). A radius of zero or less falls back to
		/// the chord length, and equal points return themselves.
		/// </summary>
		private SKPoint[] FindCircles(SKPoint p, SKPoint q, double radius = 0)
		{
			if (radius <= 0)
				radius = SKPoint.Distance(p, q);
			if (p == q)
				return new[] {p};

			float dSquared = SKPoint.DistanceSquared(p, q);
			// Compares against the squared diameter (2r)², so no square root is needed.
			var rSquared = 4 * Math.Pow(radius, 2);
			if (dSquared > rSquared)
				throw new InvalidOperationException("Points are too far apart.");

			var center = new SKPoint((p.X + q.X) / 2, (p.Y + q.Y) / 2);
			if (dSquared == rSquared)
				return new[] {center};

			// Distance from the midpoint of the two points to the circle centers
			float Hr = (float) Math.Sqrt(radius * radius - dSquared / 4);

			// Offset along the direction between the two points, scaled to that distance
			float r = (float) Math.Sqrt(dSquared);
			float invertedPseudoSlopeX = Hr * (q.X - p.X) / r;
			float invertedPseudoSlopeY = Hr * (q.Y - p.Y) / r;

			// Both circle centers lie perpendicular to the line through the two points
			var centerSum1 = new SKPoint(center.X - invertedPseudoSlopeY, center.Y + invertedPseudoSlopeX);
			var centerSum2 = new SKPoint(center.X + invertedPseudoSlopeY, center.Y - invertedPseudoSlopeX);
			return new[] {centerSum1, centerSum2};
		}

		/// <summary>
		/// Measures each candidate against the midpoint between the target and text centers and
		/// keeps the closest, or the farthest when shouldInvert is set. Any finite distance beats
		/// either starting sentinel, so a real candidate is returned whenever at least one exists.
		/// </summary>
		private SKPoint ChooseBestCenter(SKRect targetBounds, SKRect textBounds, SKPoint[] centerCandidates, bool shouldInvert)
		{
			var centerOfLine = new SKPoint((targetBounds.MidX + textBounds.MidX) / 2, (targetBounds.MidY + textBounds.MidY) / 2);
			float radiusSize = shouldInvert ? float.MinValue : float.MaxValue;
			SKPoint radiusCenter = SKPoint.Empty;

			foreach (SKPoint candidate in centerCandidates)
			{
				float cr = SKPoint.Distance(centerOfLine, candidate);

				if (shouldInvert && cr > radiusSize || !shouldInvert && cr < radiusSize)
				{
					radiusSize = cr;
					radiusCenter = candidate;
				}
			}

			return radiusCenter;
		}

		/// <summary>
		/// Collects targets depth-first. Invisible elements and ListViews without templated items
		/// are skipped together with their whole subtree. A NavigationPage contributes only its
		/// current page. A TabbedPage descends into the selected tab but takes only the page's own
		/// target from the other tabs. Pages and Layouts recurse into their visual logical
		/// children, and any other element contributes only its own target.
		/// </summary>
		private IEnumerable<HelpTarget> GetTargets(VisualElement rootElement)
		{
			if (!rootElement.IsVisible || rootElement is ListView lv && !lv.TemplatedItems.Any())
				return Enumerable.Empty<HelpTarget>();

			List<HelpTarget> targets = new List<HelpTarget>();

			var elementTarget = GetElementTarget(rootElement);
			if (elementTarget != null)
				targets.Add(elementTarget);

			if (rootElement is NavigationPage navPage)
			{
				targets.AddRange(GetTargets(navPage.CurrentPage));
			}
			else if (rootElement is TabbedPage tabbedPage)
			{
				targets.AddRange(GetTargets(tabbedPage.CurrentPage));
				foreach (var element in tabbedPage.LogicalChildren.Where(c => c is VisualElement && c != tabbedPage.CurrentPage))
				{
					var t = GetElementTarget(element as VisualElement);
					if (t != null)
						targets.Add(t);
				}
			}
			else if (rootElement is Page || rootElement is Layout)
			{
				foreach (var child in rootElement.LogicalChildren.Where(c => c is VisualElement))
					targets.AddRange(GetTargets(child as VisualElement));
			}

			return targets;
		}

		/// <summary>
		/// Reads the attached HelpTarget and, when its tag filter matches, records the element on
		/// it so GetScreenCoordinates can locate it.
		/// </summary>
		private HelpTarget GetElementTarget(VisualElement rootElement)
		{
			HelpTarget target = AttachedProperties.GetSmartHelpTarget(rootElement);
			if (target != null && (target.OnlyVisibleTag == null || target.OnlyVisibleTag.Equals(filterTag)))
			{
				target.InternalParent = rootElement;
				return target;
			}

			return null;
		}

		/// <summary>
		/// Converts the element's position to screen DIP. It starts from the element's own X/Y
		/// minus the safe-area insets, then walks up RealParent adding each ancestor's Bounds
		/// offset and subtracting ScrollView scroll, stopping when an ancestor's Parent is the App.
		/// For example, Y 50 inside a ScrollView at Y 100, scrolled by 30, with a top inset of 20,
		/// gives 50−20−30+100 = 100 before any further ancestors.
		/// </summary>
		private HelpTarget GetScreenCoordinates(HelpTarget helpTarget)
		{
			var parent = helpTarget.InternalParent;
			double left = parent.X - safeAreaInsets.Left;
			double top = parent.Y - safeAreaInsets.Top;
			double width = parent.Width;
			double height = parent.Height;

			// A tab page inside this tabbed page is placed on its tab button, found by the page's
			// index among the tabbed page's logical children.
			if (parent is BaseSinglePage && parent.Parent is ReselectableTabbedPage tabbedPage && tabbedPage.TabButtonBounds.Any())
			{
				var index = tabbedPage.LogicalChildren.IndexOf(parent);
				var buttonBounds = tabbedPage.TabButtonBounds[index];
				left = buttonBounds.Left - safeAreaInsets.Left;
				top = buttonBounds.Top - safeAreaInsets.Top;
				width = buttonBounds.Width;
				height = buttonBounds.Height;
			}
			else if (parent is ListView listView)
			{
				// A ListView gets only a 64-DIP strip, moved down 32 DIP when grouping is on.
				top += listView.IsGroupingEnabled ? 32 : 0;
				height = 64;
			}

			var svParent = (VisualElement) parent.RealParent;
			while (svParent != null)
			{
				if (svParent is ScrollView parentContainer)
				{
					left -= parentContainer.ScrollX;
					top -= parentContainer.ScrollY;
				}

				left += svParent.Bounds.X;
				top += svParent.Bounds.Y;

				if (svParent.Parent.GetType() == typeof(App))
					svParent = null;
				else
					svParent = (VisualElement) svParent.RealParent;
			}

			helpTarget.InternalBounds = new SKRect((float) left, (float) top, (float) (left + width), (float) (top + height));
			return helpTarget;
		}

		/// <summary>
		/// Only iOS reports insets, taken from the page currently shown: the selected tab of a
		/// TabbedPage, or else the NavigationPage's current page. A main page that is not a
		/// NavigationPage gives zero insets.
		/// </summary>
		private Thickness CalculateSafeAreaInsets()
		{
			if (Device.RuntimePlatform != Device.iOS)
				return new Thickness(0);

			var page = (Application.Current.MainPage as NavigationPage)?.CurrentPage;

			if (page is TabbedPage tabPage)
				return Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.GetSafeAreaInsets(tabPage.CurrentPage);

			if (page != null)
				return Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.GetSafeAreaInsets(page);

			return new Thickness(0);
		}

		/// <summary>
		/// Holds the pixel rect of the whole text block, as placed by CalculateTextPosition, plus
		/// each trimmed line with its own measured rect.
		/// </summary>
		private class TextBounds
		{
			public SKRect Bounds { get; set; }
			public List<Tuple<string, SKRect>> Lines { get; set; }
		}
	}
}
