using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using FM.IceLink;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Common.EventArgs;
using SelmeVex.TeleService.RequesterClient.Core.Logger;

namespace RequesterClient.IceLink.Signalling
{
    /// <summary>
    /// Helper to sync annotations with video frames and handle distribution of annotation data to all clients.
    /// </summary>
    public class AnnotationSyncHelper
    {
        /// <summary>
        /// Keyed by user id. The last value is consumed by the next AR send, and the previous value
        /// is kept as a fallback.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, int> lastSentRtpSequenceNumber = new ConcurrentDictionary<Guid, int>();
        private readonly ConcurrentDictionary<Guid, int> previousSentRtpSequenceNumber = new ConcurrentDictionary<Guid, int>();

        /// <summary>
        /// Keyed by user id. Holds AR pointer data that arrived before the video frame it refers
        /// to. It is released once a frame of that user with an equal or higher sequence number is
        /// received.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ConcurrentQueue<DataChannelArgs>> receivedArPointerSynchronizationQueues = new ConcurrentDictionary<Guid, ConcurrentQueue<DataChannelArgs>>();
        private readonly Dictionary<Guid, int> lastReceivedRtpSequenceNumber = new Dictionary<Guid, int>();

        private readonly Dictionary<DataChannel, Guid> dataChannels = new Dictionary<DataChannel, Guid>();

        private readonly Dictionary<VideoStream, Action1<VideoFrame>> videoFrameProcessedRegistrations = new Dictionary<VideoStream, Action1<VideoFrame>>();
        private readonly Dictionary<VideoStream, Action1<VideoFrame>> videoFrameReceivedRegistrations = new Dictionary<VideoStream, Action1<VideoFrame>>();

        /// <summary>
        /// Data received event.
        /// </summary>
        public event EventHandler<DataChannelArgs> DataReceived;

        private readonly ILogger logger;

        /// <summary>
        /// Annotation synch helper ctor.
        /// </summary>
        /// <param name="logger"></param>
        public AnnotationSyncHelper(ILogger logger)
        {
            this.logger = logger.Tag(nameof(AnnotationSyncHelper));
        }

        /// <summary>
        /// Register <paramref name="videoStream"/> and <paramref name="dataChannel"/> for synchronized handling of received annotations.
        /// </summary>
        /// <param name="userId">User id this data channel is assigned to.</param>
        /// <param name="videoStream">Video stream (remote stream) to synchronize with.</param>
        /// <param name="dataChannel">Data channel (remote data) to synchronize.</param>
        public void RegisterStream(Guid userId, VideoStream videoStream, DataChannel dataChannel)
        {
            // Remembers the sequence number of the last RTP packet of the newest processed frame.
            // Outgoing AR data is stamped with it.
            Action1<VideoFrame> frameStreamProcess = (VideoFrame frame) =>
            {
                VideoBuffer buffer = frame.Buffers[frame.Buffers.Length - 1];
                lastSentRtpSequenceNumber[userId] = buffer.RtpSequenceNumbers[buffer.RtpSequenceNumbers.Length - 1];
            };
            videoStream.OnProcessedFrame += frameStreamProcess;
            videoFrameProcessedRegistrations[videoStream] = frameStreamProcess;

            Action1<VideoFrame> frameStreamReceived = (VideoFrame frame) =>
            {
                lastReceivedRtpSequenceNumber[userId] = frame.RtpSequenceNumber;

                DataChannelArgs args = null;
                // Dequeues every queued item of this user up to the current frame, but only the
                // last one is raised. Older AR pointers that are overtaken are dropped.
                var receivedArPointerSynchronizationQueue = receivedArPointerSynchronizationQueues.GetOrAdd(userId, _ => new ConcurrentQueue<DataChannelArgs>());
                while (receivedArPointerSynchronizationQueue.TryPeek(out DataChannelArgs args2)
                    && args2.PointData.RtpSequenceNumber <= frame.RtpSequenceNumber
                    && receivedArPointerSynchronizationQueue.TryDequeue(out args)) { }

                if (args == null)
                {
                    return;
                }
                DataReceived?.Invoke(this, args);
            };

            videoStream.OnReceiveFrame += frameStreamReceived;
            videoFrameReceivedRegistrations[videoStream] = frameStreamReceived;

            dataChannel.OnReceive = (DataChannelReceiveArgs args) =>
            {
                if (args.DataBytes.Data == null)
                {
                    return;
                }
                try
                {
                    var pointData = PointData.FromPayload(args.DataBytes.Data);
                    var dataChannelArgs = new DataChannelArgs(pointData, userId);

                    // A user with no received frame yet counts as 0, so any AR data with a
                    // positive sequence number waits for video.
                    int lastReceivedRtpSequenceNumberOfUser = lastReceivedRtpSequenceNumber.ContainsKey(userId)
                                                              ? lastReceivedRtpSequenceNumber[userId]
                                                              : 0;

                    // Data other than AR, and AR data whose frame has already been shown, is
                    // delivered at once.
                    if (pointData.Type == PointDataType.ArPointData
                        && pointData.RtpSequenceNumber > lastReceivedRtpSequenceNumberOfUser)
                    {
                        receivedArPointerSynchronizationQueues.GetOrAdd(userId, _ => new ConcurrentQueue<DataChannelArgs>()).Enqueue(dataChannelArgs);
                    }
                    else
                    {
                        DataReceived?.Invoke(this, dataChannelArgs);
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Could not process received PointData", e);
                }
            };
            // The channel is added last, after its handlers are in place, so SendData reaches it
            // only when it is fully wired.
            dataChannels[dataChannel] = userId;
        }

        /// <summary>
        /// Broadcasts <paramref name="pointData"/> to all clients. If no <paramref name="receiverUserId"/> is set, the point data is broadcast to all clients in the call.
        /// </summary>
        /// <param name="pointData">Annotation data to send.</param>
        /// <param name="receiverUserId">Receiver user id. If non set broadcasts to all clients.</param>
        public void SendData(PointData pointData, Guid? receiverUserId)
        {
            Action0 sendData = () =>
            {
                try
                {
                    byte[] payload = null;

                    // Data other than AR is serialized once for all receivers. AR data gets a
                    // sequence number per channel and is serialized on first use.
                    if (pointData.Type != PointDataType.ArPointData)
                    {
                        payload = pointData.Serialize();
                    }

                    foreach (var dataChannel in dataChannels)
                    {
                        if (receiverUserId.HasValue && receiverUserId.Value != dataChannel.Value)
                        {
                            continue;
                        }

                        // Only this receiver is skipped when AR data with anchors has no fresh
                        // frame number.
                        if (!AddRtpSequenceNumber(pointData, dataChannel.Value))
                        {
                            continue;
                        }

                        // For AR data the payload is serialized per receiver, so each receiver
                        // gets its own sequence number.
                        var channelPayload = payload ?? pointData.Serialize();
                        dataChannel.Key.SendDataBytes(DataBuffer.Wrap(channelPayload));
                    }
                }
                catch (Exception e)
                {
                    logger.Error($"Failed to send data", e);
                }
            };
            // Sending runs on a dispatched thread so callers are not blocked by the data channel.
            ManagedThread.Dispatch(sendData);
        }

        /// <summary>
        /// Returns false when AR data must not be sent. Anchored points need a frame number that
        /// has not been used yet.
        /// </summary>
        private bool AddRtpSequenceNumber(PointData pointData, Guid userId)
        {
            if (pointData.Type != PointDataType.ArPointData)
            {
                return true;
            }

            // TryRemove makes each frame number usable once, and 0 counts as no frame.
            if (lastSentRtpSequenceNumber.TryRemove(userId, out int rtpSequenceNumber)
                && rtpSequenceNumber > 0)
            {
                pointData.RtpSequenceNumber = rtpSequenceNumber;
                previousSentRtpSequenceNumber[userId] = rtpSequenceNumber;
                return true;
            }

            if (pointData.ArAnchors.Any())
            {
                return false;
            }

            // Unanchored AR data falls back to the last frame number used. If there is none, it
            // keeps its own number.
            if (previousSentRtpSequenceNumber.TryGetValue(userId, out int previousRtpSequenceNumber))
            {
                pointData.RtpSequenceNumber = previousRtpSequenceNumber;
            }
            return true;
        }

        /// <summary>
        /// Unregisters video stream and data channel.
        /// </summary>
        /// <param name="videoStream">Video stream.</param>
        /// <param name="dataChannel">Data channel.</param>
        public void UnregisterStreamAndDataChannel(VideoStream videoStream, DataChannel dataChannel)
        {
            // Either argument may be null, and anything not found is only logged, so this can be
            // called more than once.
            if (dataChannel != null && dataChannels.Remove(dataChannel))
            {
                dataChannel.OnReceive = null;
            }
            else
            {
                logger.Verbose("Did not remove data channel form collection. Not found.");
            }

            if (videoStream != null && videoFrameReceivedRegistrations.TryGetValue(videoStream, out Action1<VideoFrame> onReceivedVideo))
            {
                videoFrameReceivedRegistrations.Remove(videoStream);
                videoStream.OnReceiveFrame -= onReceivedVideo;
            }
            else
            {
                logger.Verbose("Did not dispose video stream OnReceiveFrame registration. Not found.");
            }

            if (videoStream != null && videoFrameProcessedRegistrations.TryGetValue(videoStream, out Action1<VideoFrame> onProcessedVideo))
            {
                videoFrameProcessedRegistrations.Remove(videoStream);
                videoStream.OnProcessedFrame -= onProcessedVideo;
            }
            else
            {
                logger.Verbose("Did not dispose video stream OnProcessedFrame registration. Not found.");
            }
        }

        /// <summary>
        /// Clears all collections and resets this instance to its initial state.
        /// </summary>
        public void Reset()
        {
            lastSentRtpSequenceNumber.Clear();

            receivedArPointerSynchronizationQueues.Clear();
            lastReceivedRtpSequenceNumber.Clear();

            previousSentRtpSequenceNumber.Clear();

            dataChannels.Clear();

            // Handlers are detached before the maps are cleared, otherwise the streams would keep
            // calling into this instance.
            foreach (var keyValuePair in videoFrameProcessedRegistrations)
            {
                keyValuePair.Key.OnProcessedFrame -= keyValuePair.Value;
            }

            videoFrameProcessedRegistrations.Clear();

            foreach (var keyValuePair in videoFrameReceivedRegistrations)
            {
                keyValuePair.Key.OnReceiveFrame -= keyValuePair.Value;
            }

            videoFrameReceivedRegistrations.Clear();
        }
    }
}
