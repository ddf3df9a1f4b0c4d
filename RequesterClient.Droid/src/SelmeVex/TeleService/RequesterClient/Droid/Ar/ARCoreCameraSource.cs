/*
 * Supplies IceLink video frames from an ARCore shared-camera session when AR mode is on, and falls
 * back to the base camera source when it is off. Starting in AR mode resumes a session whose
 * camera also feeds a YUV ImageReader. Each CPU image is cropped, copied into a pooled buffer and
 * raised as an NV21 frame on a background handler thread. Separately, the scene view's per-frame
 * update turns queued screen taps into ARCore anchors, reports tracked anchors and derives a
 * coarse tracking state from camera tracking and feature counts. IsArModeActive must be set before
 * Start, because DoStart and DoStop both branch on it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using FM.IceLink;
using FM.IceLink.Android;
using Java.Nio;
using Java.Interop;
using Java.Util.Concurrent;
using SelmeVex.TeleService.RequesterClient.Core.Extensions;
using SkiaSharp;
using Xamarin.Forms;
using ArTrackingState = SelmeVex.TeleService.RequesterClient.Core.Media.ArTrackingState;
using CameraFacing = Android.Hardware.CameraFacing;
using ImageReader = Android.Media.ImageReader;
using Log = Android.Util.Log;
using Math = System.Math;
using Size = FM.IceLink.Size;
using Task = System.Threading.Tasks.Task;
using Google.AR.Core;
using Google.AR.Core.Exceptions;
using SelmeVex.TeleService.RequesterClient.Core.Common.Ar;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using Exception = System.Exception;
using Google.AR.Sceneform;
using Google.AR.Sceneform.UX;
using Java.Lang;
using Java.Util.Concurrent.Atomic;

namespace SelmeVex.TeleService.RequesterClient.Droid.Ar
{
    public class ARCoreCameraSource :
        CameraSource,
        IArMedia,
        IArUtils
    {
        #region Private and protected members

        private const string LogTag = nameof(ARCoreCameraSource);
        private readonly HybridArCameraPreview hybridCameraPreview;
        private readonly Context context;
        private ImageAvailableListener imageAvailableListener;
        private DisplayRotationHelper displayRotationHelper;
        private SceneUpdateListener sceneUpdateListener;
        private Session sharedSession;
        private string cameraId;
        /// <summary>
        /// Single-thread executor handed to the scene view's PauseAsync in DoStop; disposed in
        /// DoDestroy.
        /// </summary>
        private readonly IExecutor executor = Executors.NewSingleThreadExecutor();
        /// <summary>
        /// Receives CPU copies of the shared camera frames; created on each resume and closed on
        /// stop.
        /// </summary>
        private ImageReader cpuImageReader;
        private ArSceneView sceneView;
        private ArTrackingState arTrackingState;
        /// <summary>
        /// Looper thread on which the image reader delivers images, which keeps frame copying off
        /// the main thread; it exists only between DoStart and DoStop.
        /// </summary>
        private HandlerThread backgroundImageThread;
        private Handler backgroundImageHandler;
        /// <summary>
        /// CPU image size derived from the selected camera config; the image listener uses its
        /// height as the number of rows to copy.
        /// </summary>
        private Size desiredCpuImageSize;
        /// <summary>
        /// Fires or cancels a delayed tracking-state change; replaced each time a new delayed
        /// change is scheduled.
        /// </summary>
        private CancellationTokenSource stateCts;

        /// <summary>
        /// State waiting on stateCts to fire, or null when no change is pending.
        /// </summary>
        private ArTrackingState? delayedTrackingState;
        /// <summary>
        /// Bounded to 16 entries of (id, x, y); filled by TrackTouchPoint and drained at most one
        /// entry per scene update.
        /// </summary>
        private readonly BlockingCollection<Tuple<long, float, float>> tapPointsQueue = new BlockingCollection<Tuple<long, float, float>>(16);
        /// <summary>
        /// Keyed by the caller's touch id and holding the anchor and its hit distance; the sorted
        /// order makes First the smallest id, which is the one evicted at the cap.
        /// </summary>
        public SortedDictionary<long, Tuple<Anchor, float>> Anchors { get; } = new SortedDictionary<long, Tuple<Anchor, float>>();

        #endregion Private and protected members

        #region Constructors and destructors

        public ARCoreCameraSource(HybridArCameraPreview hybridCameraPreview, VideoConfig videoConfig)
            : base(hybridCameraPreview.CameraPreview, videoConfig)
        {
            this.hybridCameraPreview = hybridCameraPreview;
            this.context = hybridCameraPreview.Context;
        }

        #endregion Constructors and destructors

        #region Methods

        /// <summary>
        /// Restarts the source to switch paths. Stop runs with the old flag, so it tears down
        /// whichever pipeline was running, and Start then runs with the new flag. Returns false
        /// when ARCore is unavailable, or the unchanged mode when no switch is needed.
        /// </summary>
        public async Task<bool> SetArMode(bool active)
        {
            if (!IsArSupported)
            {
                return false;
            }
            if (IsArModeActive == active)
            {
                return active;
            }

            await Stop().AsTask();
            IsArModeActive = active;
            hybridCameraPreview.SetArViewVisible(active);
            await Start().AsTask();
            return IsArModeActive;
        }

        /// <summary>
        /// Leaves the source stopped with AR off; unlike SetArMode, it does not start again.
        /// </summary>
        public async Task ResetAr()
        {
            await Stop().AsTask();
            IsArModeActive = false;
            hybridCameraPreview.SetArViewVisible(false);
        }

        public void TrackTouchPoint(long id, float x, float y, SKColor color)
        {
            if (!IsArModeActive)
            {
                return;
            }

            if (IsArModeActive)
            {
                // When 16 taps are already waiting, this blocks the caller for up to a second
                // waiting for room; on timeout the tap is dropped with a warning.
                var didAdd = tapPointsQueue.TryAdd(Tuple.Create(id, x, y), 1000);
                if (!didAdd)
                {
                    Log.Warn(LogTag, $"Could not add tapped screen point to queue: {id} - {x},{y}");
                }
                return;
            }

            Log.Warn(LogTag, $"ArCore inactive: Could not add tapped screen point to queue: {id} - {x},{y}");
        }

        /// <summary>
        /// In AR mode the work is posted to the UI thread, and the returned promise resolves once
        /// it has run. The background thread must exist before ResumeArSession, which hands its
        /// handler to the image reader. ResumeArSession also sets cameraId and creates the rotation
        /// helper that the next line uses. Without AR support the promise still resolves, with
        /// nothing started.
        /// </summary>
        protected override Future<object> DoStart()
        {
            if (!IsArModeActive)
            {
                return base.DoStart();
            }
            var promise = new Promise<object>();
            // Open camera and start capture
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (IsArSupported)
                    {
                        StartBackgroundThread();
                        ResumeArSession();
                        displayRotationHelper.OnResume(cameraId);
                        RaiseArTrackingStateChanged(ArTrackingState.Scanning);
                    }

                    promise.Resolve(null);
                }
                catch (Exception ex)
                {
                    promise.Reject(ex);
                }
            });
            return promise;
        }

        /// <summary>
        /// Mirrors DoStart on the UI thread: waits up to 5 seconds for the scene view to pause,
        /// closes the image reader, then joins the image thread.
        /// </summary>
        protected override Future<object> DoStop()
        {
            if (!IsArModeActive)
            {
                return base.DoStop();
            }
            var promise = new Promise<object>();
            // Close camera and stop capture
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    // Pause ARCore session
                    displayRotationHelper.OnPause();
                    await sceneView.PauseAsync(executor).GetAsync(5, TimeUnit.Seconds);
                    hybridCameraPreview.SetArViewVisible(false);

                    // Ensure all image readers are cleaned up
                    if (cpuImageReader != null)
                    {
                        cpuImageReader.Close();
                        cpuImageReader = null;
                    }

                    StopBackgroundThread();

                    // An empty anchor list tells listeners to clear anchors from the last session.
                    ArTrackablesUpdated?.Invoke(this, new List<ArAnchor>());
                    RaiseArTrackingStateChanged(ArTrackingState.NotTracking);

                    promise.Resolve(null);
                }
                catch (Exception ex)
                {
                    promise.Reject(ex);
                }
            });
            return promise;
        }

        public override string Label => "ARCore Camera Source";

        /// <summary>
        /// Releases what ResumeArSession created; the null checks cover a source that never entered
        /// AR mode.
        /// </summary>
        protected override void DoDestroy()
        {
            // Release ARCore resources if ARCore was not paused before
            displayRotationHelper?.OnPause();
            executor?.Dispose();
            sharedSession?.Close();
            sceneView?.Scene.RemoveOnUpdateListener(sceneUpdateListener);
            sceneView?.Dispose();

            base.DoDestroy();
        }

        /// <summary>
        /// Detaches the anchor from ARCore before dropping it; unknown ids are ignored.
        /// </summary>
        private void StopTrackingAnchor(long anchorId)
        {
            if (!Anchors.TryGetValue(anchorId, out var anchorTuple))
            {
                return;
            }

            anchorTuple.Item1.Detach();
            Anchors.Remove(anchorId);
        }

        private void StartBackgroundThread()
        {
            backgroundImageThread = new HandlerThread("imageHandlerBackground");
            backgroundImageThread.Start();
            backgroundImageHandler = new Handler(backgroundImageThread.Looper);
        }

        /// <summary>
        /// QuitSafely lets messages already queued run before the looper ends, and Join waits for
        /// that; the fields are cleared only when the join succeeds.
        /// </summary>
        private void StopBackgroundThread()
        {
            if (backgroundImageThread != null)
            {
                backgroundImageThread.QuitSafely();
                try
                {
                    backgroundImageThread.Join();
                    backgroundImageThread = null;
                    backgroundImageHandler = null;
                }
                catch (InterruptedException e)
                {
                    Log.Error(LogTag, "Interrupted while trying to join background handler thread", e);
                }
            }
        }

        /// <summary>
        /// Rebuilds the AR pipeline on each start. The listeners, scene view hookup and session are
        /// created once, while camera config selection, the image reader and the app surfaces are
        /// set up again every time. If the session cannot be created, the method returns early with
        /// nothing else set up.
        /// </summary>
        void ResumeArSession()
        {
            if (!IsArSupported)
            {
                return;
            }

            hybridCameraPreview.SetArViewVisible(true);

            if (sceneView == null)
            {
                displayRotationHelper = new DisplayRotationHelper(context);
                imageAvailableListener = new ImageAvailableListener(this);
                sceneUpdateListener = new SceneUpdateListener(this);

                sceneView = hybridCameraPreview.ArSceneView;

                // Set up camera callback
                sceneView.Scene.AddOnUpdateListener(sceneUpdateListener);
            }

            if (sharedSession == null)
            {
                try
                {
                    // SharedCamera lets the app attach its own surfaces to the camera that ARCore
                    // drives.
                    sharedSession = new Session(sceneView.Context, new List<Session.Feature> { Session.Feature.SharedCamera });
                }
                catch (UnavailableException e)
                {
                    Log.Error(LogTag, "Failed to create ARCore session that supports camera sharing", e);
                    return;
                }
                Google.AR.Core.Config config = sharedSession.Config;

                config.SetPlaneFindingMode(Google.AR.Core.Config.PlaneFindingMode.HorizontalAndVertical);
                config.SetAugmentedFaceMode(Google.AR.Core.Config.AugmentedFaceMode.Disabled);
                config.SetLightEstimationMode(Google.AR.Core.Config.LightEstimationMode.Disabled);
                config.SetFocusMode(Google.AR.Core.Config.FocusMode.Auto);
                config.SetUpdateMode(Google.AR.Core.Config.UpdateMode.LatestCameraImage);

                sharedSession.Configure(config);
            }

            var cfgs = sharedSession.GetSupportedCameraConfigs(new CameraConfigFilter(sharedSession)).ToList();
            CameraConfig selectedCfg = null;
            // Picks the config with the tallest CPU image that does not exceed the video config
            // height. For example, with a target of 480 and heights 480, 720 and 1080, the 480
            // config wins. If none qualify, the session keeps its current config.
            var imageTargetSize = Config.Height;
            foreach (var cfg in cfgs)
            {
                Log.Info(LogTag, $"Supported camera config - Camera id: {cfg.CameraId} - Image size: {cfg.ImageSize} - Texture size {cfg.TextureSize}");
                if (cfg.ImageSize.Height <= imageTargetSize && cfg.ImageSize.Height > (selectedCfg?.ImageSize.Height ?? 0))
                {
                    selectedCfg = cfg;
                }
            }

            if (selectedCfg != null)
            {
                sharedSession.CameraConfig = selectedCfg;
            }

            Log.Info(LogTag, $"Using camera config - Camera id: {sharedSession.CameraConfig.CameraId} - Image size: {sharedSession.CameraConfig.ImageSize} - Texture size {sharedSession.CameraConfig.TextureSize}");

            // Get image sizes
            var imageTextureFactor = (float)sharedSession.CameraConfig.TextureSize.Width / sharedSession.CameraConfig.ImageSize.Width;
            // The width works out to the CPU image width, and the height is the texture height
            // scaled by the same factor, keeping the texture aspect ratio. For a 1920x1080 texture
            // and a 640x480 image the factor is 3 and the size is 640x360.
            desiredCpuImageSize = new Size(
                (int)(sharedSession.CameraConfig.TextureSize.Width / imageTextureFactor),
                (int)(sharedSession.CameraConfig.TextureSize.Height / imageTextureFactor));

            // Create ImageReader for CPU image.
            // This will listen to the bytes in the frame, once ARCore updates GPU texture it will also update CPU image.
            cpuImageReader = ImageReader.NewInstance(desiredCpuImageSize.Width, 
                desiredCpuImageSize.Height,
                ImageFormatType.Yuv420888,
                2);
            // Images are delivered on the background handler thread, which is why DoStart starts
            // that thread first.
            cpuImageReader.SetOnImageAvailableListener(imageAvailableListener, backgroundImageHandler);

            // When ARCore is running, make sure it also updates our CPU image surface.
            cameraId = sharedSession.CameraConfig.CameraId;
            // Adding the reader's surface makes the shared camera also write each frame into CPU
            // memory.
            sharedSession.SharedCamera.SetAppSurfaces(cameraId, new List<Surface>
            {
                cpuImageReader.Surface
            });

            // Associate a session with the scene view.
            // When the session is resumed, ArSceneView will display frames received from ARCore.
            sceneView.SetupSession(sharedSession);
            sceneView.Resume();
        }

        /// <summary>
        /// A non-zero delay defers the change until the timer fires; asking again for the pending
        /// state keeps its timer, and a call for another state disposes the pending source, so a
        /// later state cancels a delayed one. A delay of 0 applies at once.
        /// </summary>
        private void RaiseArTrackingStateChanged(ArTrackingState newTrackingState, int millisecondsDelay = default(int))
        {
            // Compares against the pending state when one exists, so repeating a pending request
            // keeps its timer.
            if (newTrackingState == (delayedTrackingState ?? arTrackingState))
            {
                return;
            }

            // Any other request cancels the pending change before deciding what to do.
            stateCts.TryDispose();
            delayedTrackingState = null;
            // After cancelling, the requested state may already be current, so nothing is raised;
            // this is how a Scanning report within the Ready delay discards the pending Ready.
            if (arTrackingState == newTrackingState)
            {
                return;
            }

            if (millisecondsDelay == default(int))
            {
                arTrackingState = newTrackingState;
                // Listeners are invoked through ManagedThread.Dispatch rather than on the calling
                // thread.
                ManagedThread.Dispatch(() => ArTrackingStateChanged?.Invoke(this, arTrackingState));
            }
            else
            {
                stateCts = new CancellationTokenSource();
                delayedTrackingState = newTrackingState;
                // Runs when the CancelAfter timer fires; disposing the source beforehand prevents
                // it.
                stateCts.Token.Register(() =>
                {
                    arTrackingState = newTrackingState;
                    delayedTrackingState = null;
                    ManagedThread.Dispatch(() => ArTrackingStateChanged?.Invoke(this, arTrackingState));
                });
                stateCts.CancelAfter(millisecondsDelay);
            }
        }

        /// <summary>
        /// Maps ARCore camera tracking to app states. Paused, or Tracking without enough features,
        /// gives Occluded if the app was Ready or Occluded, and Scanning otherwise. Tracking with
        /// enough features gives Ready only after 3 seconds without another change. Anything else
        /// gives NotTracking.
        /// </summary>
        private void UpdateLastKnownTrackingState(TrackingState cameraTrackingState, bool hasEnoughFeatures)
        {
            if (cameraTrackingState == TrackingState.Paused ||
                cameraTrackingState == TrackingState.Tracking && !hasEnoughFeatures)
            {
                var state = (arTrackingState == ArTrackingState.Ready || arTrackingState == ArTrackingState.Occluded) 
                    ? ArTrackingState.Occluded
                    : ArTrackingState.Scanning;
                RaiseArTrackingStateChanged(state);
            }
            else if (cameraTrackingState == TrackingState.Tracking && hasEnoughFeatures)
            {
                RaiseArTrackingStateChanged(ArTrackingState.Ready, 3000);
            }
            else
            {
                RaiseArTrackingStateChanged(ArTrackingState.NotTracking);
            }
        }

        #endregion Methods

        #region SceneUpdateListener

        /// <summary>
        /// Runs on each scene update and is where taps become anchors and where tracking state and
        /// anchor updates are produced.
        /// </summary>
        private class SceneUpdateListener : Java.Lang.Object, Google.AR.Sceneform.Scene.IOnUpdateListener
        {
            private readonly ARCoreCameraSource source;

            public SceneUpdateListener(ARCoreCameraSource source)
            {
                this.source = source;
            }

            public void OnUpdate(Google.AR.Sceneform.FrameTime frameTime)
            {
                var frame = source.sceneView?.ArFrame;
                UpdateTrackables(frame);
                frame?.Dispose();
            }

            private void UpdateTrackables(Google.AR.Core.Frame frame)
            {
                var session = source.sharedSession;
                var camera = source.sceneView?.Scene?.Camera;
                Google.AR.Core.Camera arCamera = frame?.Camera;

                // Nothing is reported until the session, the scene camera and an ARCore frame all
                // exist.
                if (frame == null || session == null || camera == null || arCamera == null)
                {
                    return;
                }

                HandleTapQueue(frame, arCamera);

                var pointCloud = frame.AcquirePointCloud();
                // The point cloud buffer holds four floats per point, so dividing the remaining
                // floats by 4 gives the point count; a missing cloud counts as 0.
                var pointCount = pointCloud?.Points?.Remaining() / 4 ?? 0;
                pointCloud?.Release();
                var planeCount = session.GetAllTrackables(Java.Lang.Class.FromType(typeof(Google.AR.Core.Plane)))
                                        .Cast<Google.AR.Core.Plane>()
                                        .Count(p => p.TrackingState == TrackingState.Tracking);

                var arAnchors = new List<ArAnchor>();
                foreach (var pair in source.Anchors.ToList())
                {
                    if (pair.Value.Item1.TrackingState == TrackingState.Tracking)
                    {
                        var anchor = pair.Value.ToArAnchor(arCamera.Pose, camera, pair.Key);
                        arAnchors.Add(anchor);
                    }
                }

                // Enough features means at least one tracked plane or at least 20 points.
                source.UpdateLastKnownTrackingState(arCamera.TrackingState, planeCount >= 1 || pointCount >= 20);

                // Anchor updates are published only while the source is Started.
                if (source.State == MediaSourceState.Started)
                {
                    ManagedThread.Dispatch(() => source.ArTrackablesUpdated?.Invoke(source, arAnchors));
                }
            }

            /// <summary>
            /// Handles at most one queued tap per frame; a tap taken while the camera is not
            /// tracking is discarded.
            /// </summary>
            private void HandleTapQueue(Google.AR.Core.Frame frame, Google.AR.Core.Camera camera)
            {
                if (!source.tapPointsQueue.TryTake(out var taskParams))
                {
                    return;
                }

                if (taskParams == null || camera.TrackingState != TrackingState.Tracking)
                {
                    return;
                }

                // Uses the first hit that lies on a feature point, or on a plane whose polygon
                // contains the hit pose, in the order HitTest returns them.
                foreach (var hit in frame.HitTest(taskParams.Item2, taskParams.Item3))
                {
                    var trackable = hit.Trackable;
                    if ((trackable is Google.AR.Core.Plane && ((Google.AR.Core.Plane)trackable).IsPoseInPolygon(hit.HitPose)) ||
                        trackable is Google.AR.Core.Point)
                    {
                        // Limit anchor count
                        if (source.Anchors.Count >= 16)
                        {
                            // At 16 anchors the smallest id is stopped first; for example, with
                            // ids 3 to 18 stored, anchor 3 goes.
                            var upper = source.Anchors.First();
                            source.StopTrackingAnchor(upper.Key);
                        }

                        // An existing anchor with the same id is replaced rather than duplicated.
                        source.StopTrackingAnchor(taskParams.Item1);

                        var anchor = hit.CreateAnchor();
                        source.Anchors[taskParams.Item1] = Tuple.Create(anchor, hit.Distance);
                        return;
                    }
                }
                Log.Warn(LogTag, $"No point hit for screen coordinates: ID: {taskParams.Item1} - [{taskParams.Item2},{taskParams.Item3}]");
            }
        }

        #endregion SceneUpdateListener

        #region ImageAvailableListener

        /// <summary>
        /// Copies each CPU camera image into a pooled buffer and raises it as a video frame,
        /// throttled to about 60 frames per second.
        /// </summary>
        private class ImageAvailableListener : Java.Lang.Object, ImageReader.IOnImageAvailableListener
        {
            private readonly ARCoreCameraSource source;
            /// <summary>
            /// About 16.7 ms, the minimum gap between raised frames.
            /// </summary>
            private readonly float desiredFrameDuration;
            /// <summary>
            /// Skips an image that arrives while the previous one is still being raised.
            /// </summary>
            private bool isRaising;
            private long lastTimestamp;

            public ImageAvailableListener(ARCoreCameraSource source)
            {
                this.source = source;
                desiredFrameDuration = 1000f / 60f;
            }

            public void OnImageAvailable(ImageReader reader)
            {
                // Takes the newest image and drops any older ones still held in the reader's two
                // slots.
                var image = reader.AcquireLatestImage();
                if (image == null)
                {
                    Log.Warn(LogTag, "onImageAvailable: Skipping null image.");
                    return;
                }

                RaiseImage(image);
                image.Close();
            }

            private void RaiseImage(Android.Media.Image image)
            {
                if (isRaising)
                {
                    // Already raising an image
                    return;
                }
                isRaising = true;

                // A frame arriving less than 16.7 ms after the last raised one is dropped;
                // lastTimestamp starts at 0, so the first comparison uses the time since boot and
                // passes.
                var timestamp = SystemClock.ElapsedRealtime();
                var diff = timestamp - lastTimestamp;
                if (lastTimestamp != -1 && diff < desiredFrameDuration)
                {
                    // Exceeded target frame rate
                    isRaising = false;
                    return;
                }
                lastTimestamp = timestamp;

                var planes = image.GetPlanes();

                var yBuffer = planes[0].Buffer;
                var uBuffer = planes[1].Buffer;
                var vBuffer = planes[2].Buffer;

                var yCount = yBuffer.Remaining();
                var uCount = uBuffer.Remaining();
                var vCount = vBuffer.Remaining();

                var imageWidth = image.Width;
                var imageHeight = image.Height;
                var targetHeight = source.desiredCpuImageSize.Height;

                // Centres the copied rows vertically. With 480 delivered rows and a 360-row
                // target, copying starts at row 60; when the heights match, the offset is 0.
                var letterboxVPosition = (imageHeight - targetHeight) / 2;

                // Sized from the sum of the three planes' remaining bytes.
                DataBuffer dataBuffer = DataBufferPool.Instance.Take(yCount + uCount + vCount);

                var yPtr = yBuffer.GetDirectBufferAddress() + letterboxVPosition * imageWidth;

                var yLength = targetHeight * imageWidth;
                // Copies targetHeight full-width luma rows, starting at the offset row.
                Marshal.Copy(yPtr, dataBuffer.Data, 0, yLength);

                // The chroma planes have half the rows, so the row offset is halved and each copy
                // takes half the luma byte count. V is copied first and U second, the order of the
                // Nv21 format given to the buffer.
                var vPtr = vBuffer.GetDirectBufferAddress() + letterboxVPosition / 2 * imageWidth;
                var uvLength = targetHeight * imageWidth / 2;
                Marshal.Copy(vPtr, dataBuffer.Data, yLength, uvLength);

                var uPtr = uBuffer.GetDirectBufferAddress() + letterboxVPosition / 2 * imageWidth;
                Marshal.Copy(uPtr, dataBuffer.Data, yLength + uvLength, uvLength);

                image.Close();

                // Orientation comes from the rotation helper and is 0 until a camera id is known;
                // errors while raising are logged so the image thread keeps running.
                try
                {
                    // Raise
                    var videoBuffer = new VideoBuffer(imageWidth, targetHeight, dataBuffer, VideoFormat.Nv21) {Orientation = source.displayRotationHelper.GetCameraSensorToDisplayRotation()};
                    source.RaiseFrame(new VideoFrame(videoBuffer));
                }
                catch (System.Exception e)
                {
                    Log.Error(LogTag, "Could not raise camera image.", e);
                }
                finally
                {
                    // The guard is cleared and the pooled buffer returned on every path, including
                    // a failed raise.
                    isRaising = false;

                    // Dispose
                    dataBuffer.Free();
                }
            }
        }

        #endregion ImageAvailableListener

        #region IArMedia

        public bool IsArModeActive { get; private set; }
        /// <summary>
        /// Runs the ARCore availability check on every read; that check may ask the current
        /// activity to install or update ARCore and then reports false.
        /// </summary>
        public bool IsArSupported => context.IsArCoreSupportedAndUpToDate();
        public int TrackedAnchorCount { get; }

        /// <summary>
        /// Reads 0 until ResumeArSession has created the rotation helper.
        /// </summary>
        public int Orientation => displayRotationHelper?.GetCameraSensorToDisplayRotation() ?? 0;

        public event EventHandler<List<ArAnchor>> ArTrackablesUpdated;
        public event EventHandler<ArTrackingState> ArTrackingStateChanged;

        #endregion IArMedia

        #region IArUtils

        /// <summary>
        /// Stops the anchor with the largest id and returns that id; with no anchors it returns 0
        /// and removes nothing.
        /// </summary>
        public long StopTrackingLastAnchor()
        {
            var lastId = Anchors.Keys.LastOrDefault();
            StopTrackingAnchor(lastId);
            return lastId;
        }

        /// <summary>
        /// Copies the keys first, because StopTrackingAnchor removes entries from the dictionary
        /// being walked.
        /// </summary>
        public void StopTrackingAllAnchors()
        {
            foreach (var anchorId in Anchors.Keys.ToArray())
            {
                StopTrackingAnchor(anchorId);
            }
        }

        #endregion
    }
}
