using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SelmeVex.TeleService.RequesterClient.Core.Common.Ar;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Core.Messages.Serialization;
using SkiaSharp;

namespace SelmeVex.TeleService.RequesterClient.Core.Common
{
    /// <summary>
    /// One annotation message sent over the call's data channel. On the wire it is one type byte
    /// followed by the body written by the serializer registered for that type.
    /// </summary>
    public class PointData
    {
        /// <summary>
        /// The annotation protocol version this client speaks.
        /// </summary>
        public const byte CurrentProtocolVersion = 1;

        public PointDataType Type { get; set; }

        public DateTime TimeStampUtc { get; set; }

        /// <summary>
        /// Sequence number of the video frame that AR data refers to.
        /// </summary>
        public int RtpSequenceNumber { get; set; }

        public long LineId { get; set; }

        public float PointX { get; set; }

        public float PointY { get; set; }

        public byte ColorAlpha { get; set; }

        public byte ColorRed { get; set; }

        public byte ColorGreen { get; set; }

        public byte ColorBlue { get; set; }

        public byte ProtocolVersion { get; set; }

        public byte[] ImageData { get; set; }

        public Guid MainViewUserId { get; set; }

        public Guid SubViewUserId { get; set; }

        public Size StreamResolution { get; set; }

        public ArTrackingState ArTrackingState { get; set; }

        public Tuple<SKPath, SKColor>[] CompletedPaths { get; set; }

        public Tuple<ArAnchor, SKColor>[] ArAnchors { get; set; }

        /// <summary>
        /// Writes the type byte and then the body through the serializer of Type; throws for a type
        /// without a serializer.
        /// </summary>
        public byte[] Serialize()
        {
            using (var stream = new MemoryStream())
            {
                stream.WriteByte((byte)Type);
                Type.GetSerializer().SerializeToStream(stream, this);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reads data written by Serialize; throws for a type without a serializer.
        /// </summary>
        public static PointData FromPayload(byte[] payload)
        {
            using (var stream = new MemoryStream(payload))
            {
                var data = new PointData { Type = (PointDataType)stream.ReadByte() };
                data.Type.GetSerializer().DeserializeFromStream(stream, data);
                return data;
            }
        }

        public static PointData Point(long id, float x, float y)
        {
            return new PointData
            {
                Type = PointDataType.Point,
                TimeStampUtc = DateTime.UtcNow,
                LineId = id,
                PointX = x,
                PointY = y
            };
        }

        public static PointData NewLine(long id, float x, float y, SKPaint paint)
        {
            var data = new PointData
            {
                Type = PointDataType.NewLine,
                TimeStampUtc = DateTime.UtcNow,
                LineId = id,
                PointX = x,
                PointY = y
            };
            data.SetColor(paint.Color);
            return data;
        }

        public static PointData EndLine(long id)
        {
            return new PointData { Type = PointDataType.EndLine, TimeStampUtc = DateTime.UtcNow, LineId = id };
        }

        public static PointData CancelLine(long id)
        {
            return new PointData { Type = PointDataType.CancelLine, TimeStampUtc = DateTime.UtcNow, LineId = id };
        }

        /// <summary>
        /// Undo always removes the sender's last line; the id is not sent.
        /// </summary>
        public static PointData UndoLine(long id = 0)
        {
            return new PointData { Type = PointDataType.UndoLine, TimeStampUtc = DateTime.UtcNow, LineId = id };
        }

        public static PointData ClearAllLines()
        {
            return new PointData { Type = PointDataType.ClearAllLines, TimeStampUtc = DateTime.UtcNow };
        }

        /// <summary>
        /// A frozen frame, as encoded image bytes.
        /// </summary>
        public static PointData Image(byte[] imageData)
        {
            return new PointData { Type = PointDataType.Image, TimeStampUtc = DateTime.UtcNow, ImageData = imageData };
        }

        public static PointData Unfreeze()
        {
            return new PointData { Type = PointDataType.Unfreeze, TimeStampUtc = DateTime.UtcNow };
        }

        public static PointData ProtocolVersionMessage()
        {
            return new PointData
            {
                Type = PointDataType.ProtocolVersion,
                TimeStampUtc = DateTime.UtcNow,
                ProtocolVersion = CurrentProtocolVersion
            };
        }

        public static PointData Pointer(float x, float y, SKColor color)
        {
            return ColoredPoint(PointDataType.Pointer, x, y, color);
        }

        public static PointData RemoteArPointer(float x, float y, SKColor color)
        {
            return ColoredPoint(PointDataType.RemoteArPointer, x, y, color);
        }

        public static PointData ARPointers(IEnumerable<Tuple<ArAnchor, SKColor>> anchors)
        {
            return new PointData
            {
                Type = PointDataType.ArPointers,
                TimeStampUtc = DateTime.UtcNow,
                ArAnchors = anchors.ToArray()
            };
        }

        public static PointData ArStateChanged(ArTrackingState state)
        {
            return new PointData { Type = PointDataType.ArStateChanged, TimeStampUtc = DateTime.UtcNow, ArTrackingState = state };
        }

        /// <summary>
        /// The full annotation state a moderator sends to a peer: completed lines in image
        /// coordinates, the main view owner and its stream resolution, its AR state (Stopped when
        /// unknown) and an optional frozen frame.
        /// </summary>
        public static PointData CallStateModerator(Tuple<SKPath, SKColor>[] paths, Guid mainViewUserId, Size streamResolution, ArTrackingState? state, byte[] imageData = null)
        {
            return new PointData
            {
                Type = PointDataType.CallViewState,
                TimeStampUtc = DateTime.UtcNow,
                CompletedPaths = paths,
                MainViewUserId = mainViewUserId,
                StreamResolution = streamResolution,
                ArTrackingState = state ?? ArTrackingState.Stopped,
                ImageData = imageData
            };
        }

        private static PointData ColoredPoint(PointDataType type, float x, float y, SKColor color)
        {
            var data = new PointData { Type = type, TimeStampUtc = DateTime.UtcNow, PointX = x, PointY = y };
            data.SetColor(color);
            return data;
        }
    }
}
