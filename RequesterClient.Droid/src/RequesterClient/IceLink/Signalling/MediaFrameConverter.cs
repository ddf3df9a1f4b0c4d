/*
 * Grabs one frame from a video track and turns it into a Frame of BGRA bytes with width, height
 * and rotation. Convert awaits the grab, then ConvertFrame sets the dimensions and either
 * completes the pending task with the raw BGRA bytes or runs an ImageConverter, whose output
 * ProcessImage trims before completing it. The task source, buffer and dimension fields carry
 * state between these steps, so one instance serves one capture at a time.
 */
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Droid.Ar;
using System;
using System.Linq;
using System.Threading.Tasks;
using FM.IceLink;
using FM.IceLink.Yuv;

namespace RequesterClient.IceLink.Signalling
{
    public class MediaFrameConverter
    {
        private readonly VideoTrack videoTrack;
        private ImageConverter imageConverter;
        private int frameWidth;
        private int frameHeight;
        private int frameOrientation;

        private TaskCompletionSource<Frame> captureCompletionSource;

        private VideoBuffer videoBuffer;

        public MediaFrameConverter(VideoTrack videoTrack)
        {
            this.videoTrack = videoTrack;
        }

        public async Task<Frame> Convert()
        {
            // A fresh source is made before the grab so that both completion paths finish this
            // call's task.
            captureCompletionSource = new TaskCompletionSource<Frame>();
            videoBuffer = await videoTrack.GrabFrame().AsTask();
            ConvertFrame();
            Frame v = await captureCompletionSource.Task;
            videoBuffer = null;
            return v;

        }

        private void ConvertFrame()
        {
            try
            {
                // use the camera source orientation in ar mode
                var orientation = videoBuffer.Orientation;
                var cameraSource = videoTrack.Source as ARCoreCameraSource;
                if (cameraSource != null && cameraSource.IsArModeActive)
                {
                    orientation = cameraSource.Orientation;
                }

                frameOrientation = orientation;
                // At 0 or 180 the buffer's dimensions are kept, otherwise they are swapped, so a
                // 640x480 buffer at 90 becomes a 480x640 frame.
                if (orientation == 0 || orientation == 180)
                {
                    frameWidth = videoBuffer.Width;
                    frameHeight = videoBuffer.Height;
                }
                else
                {
                    frameWidth = videoBuffer.Height;
                    frameHeight = videoBuffer.Width;
                }

                // ProcessImage is subscribed only around ProcessFrame, so it handles just this
                // frame's converted output.
                if (videoBuffer.Format.FullName != VideoFormat.Bgra.FullName)
                {
                    imageConverter = new ImageConverter(videoBuffer.Format, VideoFormat.Bgra);
                    imageConverter.OnRaiseFrame += ProcessImage;
                    imageConverter.ProcessFrame(new VideoFrame(videoBuffer));
                    imageConverter.OnRaiseFrame -= ProcessImage;
                }
                else
                {
                    captureCompletionSource?.TrySetResult(new Frame(videoBuffer.DataBuffer.Data.ToArray(), frameWidth, frameHeight, orientation));
                } 
            }
            catch (Exception e)
            {
                captureCompletionSource?.TrySetException(e);
            }
        }


        private void ProcessImage(VideoFrame image)
        {
            var bufferData = image.LastBuffer.DataBuffer.Data;
            var requiredIndex = Array.FindLastIndex(bufferData, (byt) => byt != 0);
            int startIndex;
            // Steps back one 4-byte pixel at a time, checking only the byte at the same offset in
            // the previous pixel, and stops when that byte is zero or the index reaches 3.
            for (startIndex = requiredIndex; startIndex > 3; startIndex -= 4)
            {
                if (bufferData[startIndex - 4] == 0) break;
            }

            // The kept range runs from startIndex - 3 through requiredIndex: with bytes 0-3 zero
            // and 4-11 non-zero, requiredIndex is 11, the loop stops at 7, and 8 bytes are copied
            // from index 4.
            var croppedArray = new byte[requiredIndex - startIndex + 4];

            Array.Copy(bufferData, startIndex - 3, croppedArray, 0, croppedArray.Length);

            captureCompletionSource?.TrySetResult(new Frame(croppedArray, frameWidth, frameHeight, frameOrientation));
        }
    }
}
