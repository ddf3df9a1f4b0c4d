// Stand-in for Xamarin.Google.ARCore (Google.AR.Core) and Sceneform (Google.AR.Sceneform): no camera; availability and tracking come from device settings.
// Settings: arcore (an ArCoreApk.Availability name, default SupportedInstalled); ar.tracking (Tracking, Paused or Stopped,
// default Tracking). While tracking, each frame has one plane in front of the camera and hit tests land on it.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Views;
using Google.AR.Core;
using Google.AR.Sceneform.Math;
using Java.Util.Concurrent;

namespace Google.AR.Core.Exceptions
{
    public class UnavailableException : Java.Lang.Exception
    {
        public UnavailableException(string message = null) : base(message)
        {
        }
    }

    public class UnavailableDeviceNotCompatibleException : UnavailableException
    {
    }
}

namespace Google.AR.Core
{
    public enum TrackingState
    {
        Tracking,
        Paused,
        Stopped
    }

    public class ArCoreApk : Java.Lang.Object
    {
        public static ArCoreApk Instance { get; } = new ArCoreApk();

        public enum Availability
        {
            UnknownError,
            UnknownChecking,
            UnknownTimedOut,
            UnsupportedDeviceNotCapable,
            SupportedNotInstalled,
            SupportedApkTooOld,
            SupportedInstalled
        }

        public enum InstallStatus
        {
            Installed,
            InstallRequested
        }

        public Availability CheckAvailability(Context context) =>
            Enum.TryParse<Availability>(DeviceHost.GetSetting("arcore", nameof(Availability.SupportedInstalled)), true, out var value) ? value : Availability.UnknownError;

        /// <summary>
        /// Asks for an install: the device setting arcore becomes SupportedInstalled, so the next check passes.
        /// </summary>
        public InstallStatus RequestInstall(Activity activity, bool userRequestedInstall)
        {
            if (CheckAvailability(activity) == Availability.SupportedInstalled)
            {
                return InstallStatus.Installed;
            }

            if (CheckAvailability(activity) == Availability.UnsupportedDeviceNotCapable)
            {
                throw new Exceptions.UnavailableDeviceNotCompatibleException();
            }

            DeviceHost.Settings["arcore"] = nameof(Availability.SupportedInstalled);
            return InstallStatus.InstallRequested;
        }

        internal static TrackingState DeviceTrackingState =>
            Enum.TryParse<TrackingState>(DeviceHost.GetSetting("ar.tracking", nameof(TrackingState.Tracking)), true, out var value) ? value : TrackingState.Stopped;
    }

    public class Pose : Java.Lang.Object
    {
        private readonly float x, y, z;

        public Pose(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float Tx() => x;

        public float Ty() => y;

        public float Tz() => z;
    }

    public interface ITrackable : Android.Runtime.IJavaObject
    {
        TrackingState TrackingState { get; }
    }

    public class Plane : Java.Lang.Object, ITrackable
    {
        public TrackingState TrackingState => ArCoreApk.DeviceTrackingState;

        /// <summary>
        /// Every pose counts as inside the plane, so hits never fall off its edge. ARCore tests the
        /// pose against the plane's polygon.
        /// </summary>
        public bool IsPoseInPolygon(Pose pose) => true;
    }

    public class Point : Java.Lang.Object, ITrackable
    {
        public TrackingState TrackingState => ArCoreApk.DeviceTrackingState;
    }

    public class Anchor : Java.Lang.Object
    {
        public Anchor(Pose pose)
        {
            Pose = pose;
        }

        public Pose Pose { get; }

        public bool Detached { get; private set; }

        public TrackingState TrackingState => Detached ? TrackingState.Stopped : ArCoreApk.DeviceTrackingState;

        public void Detach() => Detached = true;
    }

    public class HitResult : Java.Lang.Object
    {
        public HitResult(ITrackable trackable, Pose hitPose, float distance)
        {
            Trackable = trackable;
            HitPose = hitPose;
            Distance = distance;
        }

        public ITrackable Trackable { get; }

        public Pose HitPose { get; }

        public float Distance { get; }

        public Anchor CreateAnchor() => new Anchor(HitPose);
    }

    public class PointCloud : Java.Lang.Object
    {
        /// <summary>
        /// While tracking, this holds 100 points of four zero floats (x, y, z, confidence), all at
        /// the origin. ARCore fills it with the feature points it has detected.
        /// </summary>
        public Java.Nio.FloatBuffer Points { get; } =
            new Java.Nio.FloatBuffer(new float[ArCoreApk.DeviceTrackingState == TrackingState.Tracking ? 4 * 100 : 0]);

        public void Release() => Dispose();
    }

    public class Camera : Java.Lang.Object
    {
        /// <summary>
        /// Fixed at the origin, whereas ARCore's camera pose follows the device frame by frame.
        /// </summary>
        public Pose Pose { get; } = new Pose(0, 0, 0);

        public TrackingState TrackingState => ArCoreApk.DeviceTrackingState;
    }

    public class Frame : Java.Lang.Object
    {
        public Camera Camera { get; } = new Camera();

        public PointCloud AcquirePointCloud() => new PointCloud();

        /// <summary>
        /// While tracking: one hit on the plane one metre in front of the camera, below the screen point.
        /// </summary>
        public IList<HitResult> HitTest(float xPx, float yPx)
        {
            if (Camera.TrackingState != TrackingState.Tracking)
            {
                return new List<HitResult>();
            }

            var (x, y) = SceneCamera.ScreenToPlane(xPx, yPx);
            return new List<HitResult> { new HitResult(new Plane(), new Pose(x, y, -1), 1f) };
        }
    }

    public class CameraConfig : Java.Lang.Object
    {
        public string CameraId { get; set; } = "0";

        public Android.Util.Size ImageSize { get; set; } = new Android.Util.Size(640, 480);

        public Android.Util.Size TextureSize { get; set; } = new Android.Util.Size(1920, 1440);
    }

    public class CameraConfigFilter : Java.Lang.Object
    {
        public CameraConfigFilter(Session session)
        {
        }
    }

    public class SharedCamera : Java.Lang.Object
    {
        /// <summary>
        /// Does nothing with the surfaces, whereas ARCore adds them as outputs of the shared
        /// camera.
        /// </summary>
        public void SetAppSurfaces(string cameraId, IList<Surface> surfaces)
        {
        }
    }

    public class Config : Java.Lang.Object
    {
        public enum PlaneFindingMode { Disabled, Horizontal, Vertical, HorizontalAndVertical }

        public enum AugmentedFaceMode { Disabled, Mesh3d }

        public enum LightEstimationMode { Disabled, AmbientIntensity, EnvironmentalHdr }

        public enum FocusMode { Fixed, Auto }

        public enum UpdateMode { Blocking, LatestCameraImage }

        public PlaneFindingMode PlaneFinding { get; private set; }

        public UpdateMode Update { get; private set; }

        public void SetPlaneFindingMode(PlaneFindingMode mode) => PlaneFinding = mode;

        /// <summary>
        /// This setter and the two below ignore their argument, so the face, light and focus modes
        /// are not kept, unlike ARCore's Config.
        /// </summary>
        public void SetAugmentedFaceMode(AugmentedFaceMode mode)
        {
        }

        public void SetLightEstimationMode(LightEstimationMode mode)
        {
        }

        public void SetFocusMode(FocusMode mode)
        {
        }

        public void SetUpdateMode(UpdateMode mode) => Update = mode;
    }

    public class Session : Java.Lang.Object
    {
        private static readonly CameraConfig[] CameraConfigs =
        {
            new CameraConfig { ImageSize = new Android.Util.Size(640, 480) },
            new CameraConfig { ImageSize = new Android.Util.Size(1280, 720), TextureSize = new Android.Util.Size(1920, 1080) }
        };

        public Session(Context context, IList<Feature> features)
        {
            var availability = ArCoreApk.Instance.CheckAvailability(context);
            if (availability != ArCoreApk.Availability.SupportedInstalled)
            {
                // Every unavailable state throws a plain UnavailableException. ARCore throws
                // specific subclasses, such as UnavailableArcoreNotInstalledException or
                // UnavailableApkTooOldException. The features list is not read.
                throw new Exceptions.UnavailableException("ARCore: " + availability);
            }

            CameraConfig = CameraConfigs[0];
        }

        public enum Feature
        {
            FrontCamera,
            SharedCamera
        }

        public Config Config { get; private set; } = new Config();

        public CameraConfig CameraConfig { get; set; }

        public SharedCamera SharedCamera { get; } = new SharedCamera();

        public bool IsClosed { get; private set; }

        public void Configure(Config config) => Config = config;

        public IList<CameraConfig> GetSupportedCameraConfigs(CameraConfigFilter filter) => CameraConfigs.ToList();

        /// <summary>
        /// While tracking, one plane.
        /// </summary>
        public ICollection<Java.Lang.Object> GetAllTrackables(Java.Lang.Class type) =>
            type.Type == typeof(Plane) && ArCoreApk.DeviceTrackingState == TrackingState.Tracking
                ? new List<Java.Lang.Object> { new Plane() }
                : new List<Java.Lang.Object>();

        public void Close() => IsClosed = true;
    }

    internal static class SceneCamera
    {
        /// <summary>
        /// Screen pixels to the plane at z = -1 with the screen (from the device settings) two units wide.
        /// </summary>
        public static (float X, float Y) ScreenToPlane(float xPx, float yPx)
        {
            var w = DeviceHost.GetIntSetting("screen.width", 1080);
            var h = DeviceHost.GetIntSetting("screen.height", 1920);
            // Both axes are divided by the width, so they share one scale. For a 1080 by 1920
            // screen, (540, 960) maps to (0, 0), (1080, 960) to (1, 0) and (540, 0) to about (0,
            // 1.78). ARCore projects through the camera's intrinsics instead.
            return ((xPx - w / 2f) * 2f / w, (h / 2f - yPx) * 2f / w);
        }

        public static (float X, float Y) PlaneToScreen(float x, float y)
        {
            var w = DeviceHost.GetIntSetting("screen.width", 1080);
            var h = DeviceHost.GetIntSetting("screen.height", 1920);
            return (x * w / 2f + w / 2f, h / 2f - y * w / 2f);
        }
    }
}

namespace Google.AR.Sceneform.Math
{
    public class Vector3 : Java.Lang.Object
    {
        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; set; }

        public float Y { get; set; }

        public float Z { get; set; }
    }
}

namespace Google.AR.Sceneform.Rendering
{
    public class PlaneRenderer : Java.Lang.Object
    {
        public bool Enabled { get; set; } = true;
    }
}

namespace Google.AR.Sceneform
{
    public class FrameTime : Java.Lang.Object
    {
        public float DeltaSeconds { get; set; }
    }

    public class Camera : Java.Lang.Object
    {
        /// <summary>
        /// Reverses ScreenToPlane and ignores Z, so depth has no effect. Sceneform projects through
        /// the camera's view and projection.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 point)
        {
            var (x, y) = Google.AR.Core.SceneCamera.PlaneToScreen(point.X, point.Y);
            return new Vector3(x, y, 0);
        }
    }

    public class Scene : Java.Lang.Object
    {
        private readonly List<IOnUpdateListener> listeners = new List<IOnUpdateListener>();

        public Camera Camera { get; } = new Camera();

        public void AddOnUpdateListener(IOnUpdateListener listener) => listeners.Add(listener);

        public void RemoveOnUpdateListener(IOnUpdateListener listener) => listeners.Remove(listener);

        internal void Update(FrameTime frameTime)
        {
            foreach (var listener in listeners.ToList())
            {
                listener.OnUpdate(frameTime);
            }
        }

        public interface IOnUpdateListener : Android.Runtime.IJavaObject
        {
            void OnUpdate(FrameTime frameTime);
        }
    }

    /// <summary>
    /// While resumed, the scene updates ten times a second on the UI thread (Looper.MainLooper) with a new frame.
    /// </summary>
    public class ArSceneView : View
    {
        private System.Threading.Timer timer;

        public ArSceneView(Context context) : base(context)
        {
        }

        public Scene Scene { get; } = new Scene();

        public Rendering.PlaneRenderer PlaneRenderer { get; } = new Rendering.PlaneRenderer();

        public Session Session { get; private set; }

        public Frame ArFrame => Session == null ? null : new Frame();

        public void SetupSession(Session session) => Session = session;

        public void Resume()
        {
            timer ??= new System.Threading.Timer(
                _ => Android.OS.Looper.MainLooper.Post(() => Scene.Update(new FrameTime { DeltaSeconds = 0.1f })), null, 100, 100);
        }

        /// <summary>
        /// The executor is not used, and the returned future is already complete. Sceneform's
        /// pauseAsync completes only after the session has paused.
        /// </summary>
        public IFuture PauseAsync(IExecutor executor)
        {
            timer?.Dispose();
            timer = null;
            return CompletableFuture.CompletedFuture(null);
        }
    }
}

namespace Google.AR.Sceneform.UX
{
    // RequesterClient.Droid imports this namespace without using a type of it; the namespace needs one type to exist.
    public class ArFragment : Java.Lang.Object
    {
    }
}
