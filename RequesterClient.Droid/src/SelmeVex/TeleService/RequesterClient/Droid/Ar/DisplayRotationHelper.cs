/*
 * Computes how many degrees the camera sensor is rotated relative to the current display rotation,
 * for tagging outgoing frames. OnResume supplies the camera id and starts listening. The value is
 * computed lazily on first request and cached, an orientation sensor event clears and recomputes
 * it, and OnPause clears both the id and the cache. Without a camera id, the getter returns the
 * cached value or 0.
 */
using System;
using Android.Content;
using Android.Content.Res;
using Android.Hardware.Camera2;
using Android.Hardware.Display;
using Android.OS;
using Android.Views;
using Java.Lang;

namespace SelmeVex.TeleService.RequesterClient.Droid.Ar
{
    class DisplayRotationHelper : Java.Lang.Object, DisplayManager.IDisplayListener
    {
        private readonly Display display;
        private readonly DisplayManager displayManager;
        private readonly CameraManager cameraManager;
        private readonly OrientationEventListenerCallback orientationEventListener;
        private string cameraId;

        /// <summary>
        /// Cached result; null means it has not been computed for the current camera and
        /// orientation.
        /// </summary>
        public int? CameraSensorToDisplayRotation { get; private set; }

        public DisplayRotationHelper(Context context)
        {
            displayManager = (DisplayManager)context.GetSystemService(Context.DisplayService);
            cameraManager = (CameraManager)context.GetSystemService(Context.CameraService);
            var windowManager = context.GetSystemService(Context.WindowService).JavaCast<IWindowManager>();
            display = windowManager.DefaultDisplay;
            orientationEventListener = new OrientationEventListenerCallback(context, this);
        }

        public void OnResume(string cameraId)
        {
            this.cameraId = cameraId;
            displayManager.RegisterDisplayListener(this, null);
            orientationEventListener.Enable();
        }

        public void OnPause()
        {
            cameraId = null;
            CameraSensorToDisplayRotation = default(int?);
            displayManager.UnregisterDisplayListener(this);
            orientationEventListener.Disable();
        }

        #region IOnDisplayChangedListener

        /// <summary>
        /// Display callbacks are left empty; rotation updates come from the orientation sensor
        /// listener instead.
        /// </summary>
        public void OnDisplayAdded(int displayId)
        {
        }

        public void OnDisplayChanged(int displayId)
        {
        }

        public void OnDisplayRemoved(int displayId)
        {
        }

        #endregion

        /// <summary>
        /// Computes the value only when a camera id is set and nothing is cached; otherwise it
        /// returns the cached value, or 0 when nothing is cached.
        /// </summary>
        public int GetCameraSensorToDisplayRotation()
        {
            if (cameraId != null)
            {
                if (!CameraSensorToDisplayRotation.HasValue)
                {
                    CameraSensorToDisplayRotation = CalculateCameraSensorToDisplayRotation();
                }
            }
            return CameraSensorToDisplayRotation.GetValueOrDefault();
        }

        /// <summary>
        /// Subtracts the display rotation from the sensor orientation and adds 360 before the
        /// modulo, keeping the result in 0..359; for example, sensor 90 and display 270 give (90 -
        /// 270 + 360) % 360 = 180. Camera access failures reach the caller as a runtime exception.
        /// </summary>
        private int CalculateCameraSensorToDisplayRotation()
        {
            CameraCharacteristics characteristics;
            try
            {
                characteristics = cameraManager.GetCameraCharacteristics(cameraId);
            }
            catch (CameraAccessException e)
            {
                throw new RuntimeException("Unable to determine display orientation", e);
            }

            // Camera sensor orientation.
            var sensorOrientationDegrees = (int)characteristics.Get(CameraCharacteristics.SensorOrientation);

            // Current display orientation.
            var displayOrientationDegrees = ToDegrees(display.Rotation);

            // Make sure we return 0-360
            return (sensorOrientationDegrees - displayOrientationDegrees + 360) % 360;
        }

        private int ToDegrees(SurfaceOrientation rotation)
        {
            switch (rotation)
            {
                case SurfaceOrientation.Rotation0:
                    return 0;

                case SurfaceOrientation.Rotation90:
                    return 90;

                case SurfaceOrientation.Rotation180:
                    return 180;

                case SurfaceOrientation.Rotation270:
                    return 270;

                default:
                    // Any value outside the four Surface rotations is rejected.
                    throw new RuntimeException("Unknown rotation " + rotation);
            }
        }

        /// <summary>
        /// Called for every orientation sensor event, so the rotation is recalculated at sensor
        /// rate while the listener is enabled.
        /// </summary>
        private void OnOrientationChanged()
        {
            CameraSensorToDisplayRotation = default(int?);
            GetCameraSensorToDisplayRotation();
        }

        /// <summary>
        /// Forwards OrientationEventListener callbacks, at the normal sensor rate, to the helper;
        /// it is enabled in OnResume and disabled in OnPause.
        /// </summary>
        private class OrientationEventListenerCallback : OrientationEventListener
        {
            private readonly DisplayRotationHelper helper;

            public OrientationEventListenerCallback(Context context, DisplayRotationHelper helper)
                : base(context, Android.Hardware.SensorDelay.Normal)
            {
                this.helper = helper;
            }

            public override void OnOrientationChanged(int orientation)
            {
                helper.OnOrientationChanged();
            }
        }
    }
}
