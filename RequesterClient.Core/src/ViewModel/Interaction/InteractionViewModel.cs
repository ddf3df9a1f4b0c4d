/*
 * Holds the annotation state of an interaction screen: freehand lines, short-lived pointer markers
 * and the current paint, all stored in pixel coordinates converted from DIP input. A line starts
 * with StartNewLine, grows through AddPointToLine and finishes with EndLine or CancelLine, all
 * keyed by a caller-chosen id. Finished lines move from the in-progress dictionary onto the
 * completed stack, which feeds both undo and AnnotationPaths. Each mutating method raises a
 * canvas-changed event so views redraw. When send is true, it also forwards the change through
 * SendData, using coordinates from ConvertToImageCoordinates; derived classes supply both. Reset
 * restores the defaults, including the paint and Mode.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Extensions;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SkiaSharp;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Interaction
{
    public abstract class InteractionViewModel : BaseNotificationViewModel
    {
        public event EventHandler UICanvasChanged
        {
            add => EventManager.AddEventHandler(nameof(UICanvasChanged), value);
            remove => EventManager.RemoveEventHandler(nameof(UICanvasChanged), value);
        }

        public event EventHandler AnnotationCanvasChanged
        {
            add => EventManager.AddEventHandler(nameof(AnnotationCanvasChanged), value);
            remove => EventManager.RemoveEventHandler(nameof(AnnotationCanvasChanged), value);
        }

        public event EventHandler PointerAnnotationCanvasChanged
        {
            add => EventManager.AddEventHandler(nameof(PointerAnnotationCanvasChanged), value);
            remove => EventManager.RemoveEventHandler(nameof(PointerAnnotationCanvasChanged), value);
        }

        public event EventHandler BackgroundCanvasChanged
        {
            add => EventManager.AddEventHandler(nameof(BackgroundCanvasChanged), value);
            remove => EventManager.RemoveEventHandler(nameof(BackgroundCanvasChanged), value);
        }

        /// <summary>
        /// Copies the queue into a fresh array of point and color pairs and drops the expiry token
        /// sources, so callers can enumerate while pointers expire.
        /// </summary>
        public IEnumerable<Tuple<SKPoint, SKColor>> Pointers => PointersQueue.Select(p => new Tuple<SKPoint, SKColor>(p.Item1, p.Item2)).ToArray();

        public SKPaint Paint { get; private set; }
        
        public IEnumerable<Tuple<SKPath, SKPaint>> AnnotationPaths
        {
            get
            {
                // Completed paths come first, oldest first: ToArray on the stack yields newest
                // first and Reverse flips that. In-progress paths follow them. Union also drops
                // duplicate entries.
                var inProgressPaths = InProgressPaths.ToArray().Select(kv => kv.Value);
                var completedPaths = CompletedPaths.ToArray().Reverse();
                return completedPaths.Union(inProgressPaths);
            }
        }

        /// <summary>
        /// Stroke width in DIP. FromDIP divides by DipFactor, so with a factor of 0.5 the pixel
        /// width is 14.
        /// </summary>
        public const int DefaultStrokeWidthDIP = 7;

        private AnnotationMode mode;
        public AnnotationMode Mode
        {
            get => mode;
            set
            {
                Set(ref mode, value);
                // IsZoomAvailable is derived from mode, so bindings need their own notification
                // when mode changes.
                RaisePropertyChanged(nameof(IsZoomAvailable));
            }
        }

        public virtual bool IsZoomAvailable => mode == AnnotationMode.Off;

        private bool undoPossible;
        public bool UndoPossible
        {
            get => undoPossible;
            set
            {
                // Set returns true only when the value changes, so the commands' availability is
                // refreshed only then.
                if (Set(ref undoPossible, value))
                {
                    UndoButtonCommand.RaiseCanExecuteChanged();
                    UndoAllButtonCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public virtual bool CanChooseColor => true;

        public SafeCommand UndoButtonCommand { get; }
        public SafeCommand UndoAllButtonCommand { get; }
        public SafeCommand<string> ChooseColorCommand { get; }

        public SafeCommand<AnnotationMode> ToggleAnnotationModeCommand { get; }

        /// <summary>
        /// Works as a toggle: choosing the active mode again, or choosing NoneSelected, results in
        /// NoneSelected. Example: with Mode already X, passing X sets NoneSelected, while passing
        /// another mode Y selects Y.
        /// </summary>
        protected virtual void ToggleAnnotationMode(AnnotationMode annotationMode)
        {
            if (this.Mode == annotationMode || annotationMode == AnnotationMode.NoneSelected)
            {
                annotationMode = AnnotationMode.NoneSelected;
            }

            this.Mode = annotationMode;
            OnUICanvasChanged();
        }

        /// <summary>
        /// Lines still being drawn, keyed by the id passed to every line method. Concurrent
        /// collections allow access from more than one thread.
        /// </summary>
        protected ConcurrentDictionary<long, Tuple<SKPath, SKPaint>> InProgressPaths { get; } = new ConcurrentDictionary<long, Tuple<SKPath, SKPaint>>();
        /// <summary>
        /// Finished lines; the top item is the most recent and the next one to undo.
        /// </summary>
        protected ConcurrentStack<Tuple<SKPath, SKPaint>> CompletedPaths { get; } = new ConcurrentStack<Tuple<SKPath, SKPaint>>();
        /// <summary>
        /// Live pointers, each with the token source whose timeout removes it.
        /// </summary>
        protected ConcurrentQueue<Tuple<SKPoint, SKColor, CancellationTokenSource>> PointersQueue { get; } = new ConcurrentQueue<Tuple<SKPoint, SKColor, CancellationTokenSource>>();

        protected InteractionViewModel(
            IDataManager manager,
            INavigationServiceAsync navigationService,
            ILogger logger,
            IDialogService dialogService,
            INotificationManager notificationManager,
            IConnectivity connectivity,
            IDeviceManager deviceManager,
            IMessenger messenger)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            // Both undo commands depend on UndoPossible, whose setter refreshes them.
            UndoButtonCommand = new SafeCommand(() => UndoLine(true), () => UndoPossible);
            UndoAllButtonCommand = new SafeCommand(() => ClearAllLines(true), () => UndoPossible);
            ChooseColorCommand = new SafeCommand<string>(color =>
            {
                SetColor(color);
                OnUICanvasChanged();
            }, () => CanChooseColor);
            // Toggling requires both the general AnnotationPossible flag and the subclass's
            // CanAnnotate.
            ToggleAnnotationModeCommand = new SafeCommand<AnnotationMode>(ToggleAnnotationMode, () => AnnotationPossible && CanAnnotate);
        }

        public SKPaint PaintFromColor(SKColor color)
        {
            // StrokeWidth is fixed when the paint is built. If DipFactor is still 0, dividing 7 by
            // 0 gives infinity, which AddPointer and StartNewLine detect and repair.
            return new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = color,
                StrokeWidth = DefaultStrokeWidthDIP.FromDIP(),
                StrokeCap = SKStrokeCap.Round,
                StrokeJoin = SKStrokeJoin.Round,
                IsAntialias = true
            };
        }

        public SKPaint UpdatePaintForSnapshot(SKPaint paint, VideoSize imageSize)
        {
            // Changes the passed paint itself and returns that same instance, so every holder of
            // this paint sees the new width.
            paint.StrokeWidth = AnnotationHelper.ToImageDistance(imageSize, DefaultStrokeWidthDIP);
            return paint;
        }

        public SKPaint PaintFromColor(string colorString)
        {
            var color = SkiaSharpExtensions.ColorFromString(colorString);
            // An unparseable string yields SKColor.Empty, so the fixed fallback color string is
            // used instead.
            if (color == SKColor.Empty)
            {
                color = SkiaSharpExtensions.ColorFromString("#FF1ED8F5");
            }
            return PaintFromColor(color);
        }

        public void SetColor(SKColor color)
        {
            Paint = PaintFromColor(color);
        }

        public void SetColor(string colorString)
        {
            Paint = PaintFromColor(colorString);
        }

        public virtual void AddPointer(double x, double y, SKColor? color, bool send = true)
        {
            // Stored pointer positions are in pixels, converted from the DIP input.
            var newPointer = SkiaSharpExtensions.FromDIP(x, y);

            // Sums the x and y distances in pixels. With an existing pointer at (100,100), a new
            // one at (120,125) scores 45 and is dropped.
            if (Pointers.Any(p => Math.Abs(p.Item1.X - newPointer.X) + Math.Abs(p.Item1.Y - newPointer.Y) < 50))
            {
                //this measures the distance in points from another pointer so two pointers dont overlay each other exactly
                return;
            }

            // Rebuilds the paint once DipFactor is known, keeping the same color.
            if (float.IsInfinity(Paint.StrokeWidth))
            {
                SetColor(Paint.Color); //we changed the color some time ago, we now need to update the paint
            }

            var cancellationSource = new CancellationTokenSource();
            var pointerItem = new Tuple<SKPoint, SKColor, CancellationTokenSource>(newPointer, color ?? Paint.Color,
                cancellationSource);
            // The expiry callback dequeues the head of the queue, not this exact item. Since every
            // pointer lives 1000 ms, the head is the oldest pointer.
            cancellationSource.Token.Register(() => PointersQueue.TryDequeue(out _));
            cancellationSource.CancelAfter(TimeSpan.FromMilliseconds(1000));
            PointersQueue.Enqueue(pointerItem);
            OnPointerAnnotationCanvasChanged();

            if (send)
            {
                // The raw DIP input, not newPointer, is what gets converted for sending.
                var convertedPoint = ConvertToImageCoordinates((float)x, (float)y);
                SendData(PointData.Pointer(convertedPoint.X, convertedPoint.Y, color ?? Paint.Color));
            }
        }

        public void AddPointToLine(long id, double x, double y, bool send)
        {
            // Points for unknown or already ended ids are ignored.
            if (!InProgressPaths.TryGetValue(id, out var path))
            {
                return;
            }

            var lastPoint = path.Item1.LastPoint;
            var newPoint = SkiaSharpExtensions.FromDIP(x, y);

            const float ignoreRadius = 3f;
            // Movements under 3 pixels summed over both axes are skipped, for example 1 px in x
            // plus 1.5 px in y.
            if (Math.Abs(lastPoint.X - newPoint.X) + Math.Abs(lastPoint.Y - newPoint.Y) < ignoreRadius)
            {
                return;
            }

            path.Item1.LineTo(newPoint);
            OnAnnotationCanvasChanged();

            if (send)
            {
                var convertedPoint = ConvertToImageCoordinates((float) x, (float) y);
                SendData(PointData.Point(id, convertedPoint.X, convertedPoint.Y));
            }
        }

        public void StartNewLine(long id, double x, double y, SKColor? color, float? strokeWidth, bool send)
        {
            // A repeated start for an active id is ignored, so the first line is kept.
            if (InProgressPaths.ContainsKey(id))
            {
                return;
            }

            var newLine = new SKPath();
            var newPoint = SkiaSharpExtensions.FromDIP(x, y);
            // MoveTo followed by LineTo to the same point makes a single tap visible as a dot with
            // the round cap.
            newLine.MoveTo(newPoint);
            // draw the initial point as a new line
            newLine.LineTo(newPoint);

            if (float.IsInfinity(Paint.StrokeWidth))
            {
                SetColor(Paint.Color); //we changed the color some time ago, we need to update the paint
            }

            // Without a color, the line holds the current Paint object itself rather than a copy.
            var paint = color.HasValue ? PaintFromColor(color.Value) : this.Paint;
            if (strokeWidth != null)
            {
                // The paint is cloned so a custom width leaves the shared paint untouched.
                paint = paint.Clone();
                paint.StrokeWidth = strokeWidth.Value;
            }

            var path = new Tuple<SKPath, SKPaint>(newLine, paint);
            // TryAdd still guards against another thread adding the same id after the ContainsKey
            // check. Only the successful add raises the event and sends.
            if (InProgressPaths.TryAdd(id, path))
            {
                OnAnnotationCanvasChanged();

                if (send)
                {
                    var convertedPoint = ConvertToImageCoordinates((float) x, (float) y);
                    SendData(PointData.NewLine(id, convertedPoint.X, convertedPoint.Y, paint));
                }
            }
        }

        public void EndLine(long id, bool send)
        {
            if (!InProgressPaths.TryRemove(id, out var path))
            {
                return;
            }

            // Pushing the line onto the stack makes it the next undo target.
            CompletedPaths.Push(new Tuple<SKPath, SKPaint>(path.Item1, path.Item2));
            UndoPossible = true;
            OnAnnotationCanvasChanged();

            if (send)
            {
                SendData(PointData.EndLine(id));
            }
        }

        public void CancelLine(long id, bool send)
        {
            // Cancelled lines are dropped without entering the undo stack.
            if (InProgressPaths.TryRemove(id, out var path))
            {
                OnAnnotationCanvasChanged();

                if (send)
                {
                    SendData(PointData.CancelLine(id));
                }
            }
        }

        public virtual void UndoLine(bool send)
        {
            if (!CompletedPaths.TryPop(out var path))
            {
                return;
            }

            // UndoPossible turns false only once the stack is empty.
            if (CompletedPaths.Count == 0)
            {
                UndoPossible = false;
            }

            OnAnnotationCanvasChanged();

            if (send)
            {
                SendData(PointData.UndoLine(0));
            }
        }

        public virtual void ClearAllLines(bool send)
        {
            Logger.Verbose("Clearing all lines.");

            // Iterates over a snapshot, because CancelLine removes entries from the dictionary.
            foreach (var kv in InProgressPaths.ToArray())
            {
                // We don't send for each line, instead indirectly via ClearAllLines()
                // The receiver is expected to act as if ClearAllLines had been called explicitly
                CancelLine(kv.Key, false);
            }

            CompletedPaths.Clear();
            UndoPossible = false;
            PointersQueue.Clear();

            OnAnnotationCanvasChanged();
            OnPointerAnnotationCanvasChanged();

            if (send)
            {
                SendData(PointData.ClearAllLines());
            }
        }

        /// <summary>
        /// Replaces the whole annotation set with the given paths, giving each a fresh
        /// default-width paint from its color. Unlike ClearAllLines, in-progress lines are
        /// cancelled with send true. No message is sent for the new lines.
        /// </summary>
        public void ReplaceAllLines(ICollection<Tuple<SKPath, SKColor>> lines)
        {
            // first clear all
            foreach (var kv in InProgressPaths.ToArray())
            {
                // Cancel each line, then replace the entire list (if needed)
                CancelLine(kv.Key, true);
            }

            CompletedPaths.Clear();
            PointersQueue.Clear();

            if (lines.Any())
            {
                var completedPaths = lines.Select(x => Tuple.Create(x.Item1, PaintFromColor(x.Item2))).ToArray();
                // PushRange leaves the last element of lines on top, so it is the first one
                // undone.
                CompletedPaths.PushRange(completedPaths);
                UndoPossible = true;
            }
            else
            {
                UndoPossible = false;
            }

            OnAnnotationCanvasChanged();
            OnPointerAnnotationCanvasChanged();
        }

        internal override void Reset()
        {
            base.Reset();

            InProgressPaths.Clear();
            CompletedPaths.Clear();
            PointersQueue.Clear();

            // The old paint is disposed before SetColor replaces it with a new one.
            Paint?.Dispose(); 

            UndoPossible = false;
            SetColor("#FF1ED8F5");
            // Setting Mode also notifies IsZoomAvailable.
            Mode = AnnotationMode.Off;
            // If this changes the value, it refreshes CanAnnotate and the toggle command.
            AnnotationPossible = true;
        }

        protected void OnUICanvasChanged()
        {
            // Raised through EventManager under the event's name, matching the add and remove
            // accessors above.
            EventManager.RaiseEvent(this, EventArgs.Empty, nameof(UICanvasChanged));
        }

        protected void OnAnnotationCanvasChanged()
        {
            EventManager.RaiseEvent(this, EventArgs.Empty, nameof(AnnotationCanvasChanged));
        }

        protected void OnPointerAnnotationCanvasChanged()
        {
            EventManager.RaiseEvent(this, EventArgs.Empty, nameof(PointerAnnotationCanvasChanged));
        }

        protected void OnBackgroundCanvasChanged()
        {
            EventManager.RaiseEvent(this, EventArgs.Empty, nameof(BackgroundCanvasChanged));
        }

        protected abstract void SendData(PointData point, Guid? receiverUserId = null);
        
        /// <summary>
        /// Converts points that were stored in dip-based coordinates as is to image-based coordinates so they can be rendered in the snapshot.
        /// </summary>
        protected abstract SKPoint ConvertToImageCoordinates(float x, float y);

        private bool annotationPossible;

        /// <summary>
        /// Indicates in general if annotation is possible (e.g. connection is established)
        /// </summary>
        public bool AnnotationPossible
        {
            get => annotationPossible;
            set
            {
                // An unchanged value stops here, so the notifications below run only on a real
                // change.
                if (!Set(ref annotationPossible, value))
                {
                    return;
                }

                RaiseCanAnnotatePropertyChanged();

                // Losing the possibility forces annotation off and redraws the UI canvas.
                // Regaining it leaves Mode as it is.
                if (!annotationPossible && Mode != AnnotationMode.Off)
                {
                    Mode = AnnotationMode.Off;
                    OnUICanvasChanged();
                }
            }
        }

        public virtual bool CanAnnotate => true;

        /// <summary>
        /// Virtual so subclasses with extra conditions can notify more. The base refreshes
        /// CanAnnotate and the toggle command's availability.
        /// </summary>
        protected virtual void RaiseCanAnnotatePropertyChanged()
        {
            RaisePropertyChanged(nameof(CanAnnotate));
            ToggleAnnotationModeCommand.RaiseCanExecuteChanged();
        }
    }
}
