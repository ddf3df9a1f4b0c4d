/*
 * Stacks a full-frame IceLink camera preview with an ARCore scene view so that only one of them
 * shows at a time. The constructor adds the camera preview at once. The AR view is created on
 * demand inside SetArViewVisible, and only on devices where ARCore is supported and up to date. It
 * is then added above the preview, and each later call just switches which of the two views is
 * visible.
 */
using Android.Content;
using Android.Widget;
using FM.IceLink.Android;
using Google.AR.Sceneform;

namespace SelmeVex.TeleService.RequesterClient.Droid.Ar
{
    public sealed class HybridArCameraPreview : FrameLayout
    {
        public ArSceneView ArSceneView { get; private set; }

        public CameraPreview CameraPreview { get; }

        public HybridArCameraPreview(Context context) : base(context)
        {
            CameraPreview = new CameraPreview(context, FM.IceLink.LayoutScale.Cover);
            AddView(CameraPreview.View, new FrameLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent));
        }

        public void SetArViewVisible(bool isArVisible)
        {
            if (ArSceneView == null)
            {
                // Creation runs only while the AR view is null, so repeated calls never add a
                // second view. On a device without ARCore support, the check runs again on every
                // call.
                if (Context.IsArCoreSupportedAndUpToDate())
                {
                    ArSceneView = new ArSceneView(Context)
                    {
                        Visibility = Android.Views.ViewStates.Invisible
                    };
                    ArSceneView.PlaneRenderer.Enabled = true;
                    AddView(ArSceneView, new FrameLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent));
                }
            }

            if (ArSceneView != null)
            {
                ArSceneView.Visibility = isArVisible ? Android.Views.ViewStates.Visible : Android.Views.ViewStates.Invisible;
            }

            // Only the image from AR SDK or the camera preview can be visible. Not both.
            CameraPreview.View.Visibility = isArVisible ? Android.Views.ViewStates.Invisible : Android.Views.ViewStates.Visible;
        }
    }
}
