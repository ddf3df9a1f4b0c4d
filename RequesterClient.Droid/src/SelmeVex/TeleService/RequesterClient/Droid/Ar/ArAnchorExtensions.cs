/*
 * Projects an ARCore anchor's world position to screen coordinates through the Sceneform camera
 * and wraps it, with an id and a scale, into the app's ArAnchor. The scale is the reference camera
 * distance divided by the current anchor-to-camera distance, clamped to a fixed range, so a marker
 * shrinks as the camera moves away.
 */
using System;
using Google.AR.Core;
using Google.AR.Sceneform;
using Google.AR.Sceneform.Math;
using SelmeVex.TeleService.RequesterClient.Core.Common.Ar;

namespace SelmeVex.TeleService.RequesterClient.Droid.Ar
{
    public static class ArAnchorExtensions
    {
        /// <summary>
        /// Clamp bounds for GetScale: a raw ratio of 0.01 becomes 0.05 and a ratio of 25 becomes
        /// 10.
        /// </summary>
        private const float minimumScale = 0.05f;
        private const float maximumScale = 10f;

        /// <summary>
        /// Converts a tuple of ARCore Anchor and reference camera distance to the internal format
        /// </summary>
        /// <example>
        /// Anchor anchor = ...;
        /// var arAnchor = <br/>
        ///  new Tuple&lt;Anchor, float&gt;(anchor, referenceCameraDistance)
        ///     .ToArAnchor(cameraPose, camera, id)
        /// </example>
        public static ArAnchor ToArAnchor(
            this Tuple<Anchor, float> anchorTuple,
            Pose arCameraPose,
            Google.AR.Sceneform.Camera sceneformCamera,
            long id)
        {
            var anchor = anchorTuple.Item1;
            // Only the anchor's translation is projected; its rotation plays no part in the screen
            // position.
            var worldSpace = new Vector3(anchor.Pose.Tx(), anchor.Pose.Ty(), anchor.Pose.Tz());
            var screenSpace = sceneformCamera.WorldToScreenPoint(worldSpace);

            // The tuple's second item is the reference distance at which the scale would be
            // exactly 1.
            return new ArAnchor(
                screenSpace.X,
                screenSpace.Y,
                id,
                GetScale(anchor.Pose, arCameraPose, anchorTuple.Item2));
        }

        private static float GetScale(Pose anchorPose, Pose cameraPose, float referenceCameraDistance)
        {
            var distanceAnchorCamera = GetDistanceBetweenPoses(anchorPose, cameraPose);
            // Example: reference 1.0 and distance 2.0 give 0.5; a distance of 0 gives float
            // infinity, which the clamp turns into 10.
            return Math.Min(Math.Max(referenceCameraDistance / distanceAnchorCamera, minimumScale), maximumScale);
        }

        private static float GetDistanceBetweenPoses(Pose pose1, Pose pose2)
        {
            var x1 = pose1.Tx();
            var x2 = pose2.Tx();
            var y1 = pose1.Ty();
            var y2 = pose2.Ty();
            var z1 = pose1.Tz();
            var z2 = pose2.Tz();

            // Euclidean distance between the two translations, e.g. (0,0,0) to (1,2,2) gives 3.
            return (float) Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1) + (z2 - z1) * (z2 - z1));
        }
    }
}
