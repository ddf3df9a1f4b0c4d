/*
 * Encodes the call's view state for the CallViewState message type. The record holds timestamp
 * ticks, the main and sub view user ids, stream width and height, the AR tracking state, a list of
 * completed colored paths and an optional trailing image. Deserialization rebuilds each path as an
 * SKPath of straight segments. Before allocating, it checks each count against the bytes left in
 * the stream. The image has no length prefix, so it must stay the last field.
 */
using System;
using System.IO;
using SkiaSharp;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Media;

namespace SelmeVex.TeleService.RequesterClient.Core.Messages.Serialization
{
    [SerializationStrategy(PointDataType.CallViewState)]
    public class CallStateModeratorSerializer : ISerializationStrategy
    {
        public void SerializeToStream(MemoryStream stream, PointData message)
        {
            stream.WriteLong(message.TimeStampUtc.Ticks);
            stream.WriteGuid(message.MainViewUserId);
            stream.WriteGuid(message.SubViewUserId);
            stream.WriteInt(message.StreamResolution.Width);
            stream.WriteInt(message.StreamResolution.Height);
            stream.WriteByte((byte)message.ArTrackingState);

            // A null path array is sent as a count of zero, so the reader produces an empty array
            // rather than null.
            stream.WriteInt(message.CompletedPaths?.Length ?? 0);
            if (message.CompletedPaths != null)
            {
                foreach (var (path, color) in message.CompletedPaths)
                {
                    // The reader relies on this count to know how many X/Y float pairs follow, so
                    // it has to equal the number of points enumerated below.
                    stream.WriteInt(path.PointCount);
                    stream.WriteByte(color.Alpha);
                    stream.WriteByte(color.Red);
                    stream.WriteByte(color.Green);
                    stream.WriteByte(color.Blue);
                    foreach (var point in path.Points)
                    {
                        stream.WriteFloat(point.X);
                        stream.WriteFloat(point.Y);
                    }
                }
            }

            // Image bytes are appended raw, and the reader recovers them as everything after the
            // last path.
            if (message.ImageData != null)
            {
                stream.Write(message.ImageData, 0, message.ImageData.Length);
            }
        }

        public void DeserializeFromStream(MemoryStream stream, PointData message)
        {
            message.TimeStampUtc = new DateTime(stream.ReadLong());
            message.MainViewUserId = stream.ReadGuid();
            message.SubViewUserId = stream.ReadGuid();
            var width = stream.ReadInt();
            var height = stream.ReadInt();
            message.StreamResolution = new Size(width, height);
            message.ArTrackingState = (ArTrackingState) stream.ReadByte();

            // For example, with 20 bytes left after this read, 20 / 8 = 2, so a count of 3 throws
            // instead of allocating the array.
            var pathsCount = stream.ReadInt();
            // each path carries at least a point count and a color (8 bytes)
            if (pathsCount < 0 || pathsCount > (stream.Length - stream.Position) / 8)
            {
                throw new InvalidDataException($"Invalid path count: {pathsCount}");
            }

            message.CompletedPaths = new Tuple<SKPath, SKColor>[pathsCount];
            for (int i = 0; i < pathsCount; i++)
            {
                var pointsCount = stream.ReadInt();
                var alpha = (byte) stream.ReadByte();
                var red = (byte) stream.ReadByte();
                var green = (byte) stream.ReadByte();
                var blue = (byte) stream.ReadByte();
                var color = new SKColor(red, green, blue, alpha);

                // each point is two floats (8 bytes)
                if (pointsCount < 0 || pointsCount > (stream.Length - stream.Position) / 8)
                {
                    throw new InvalidDataException($"Invalid point count: {pointsCount}");
                }

                // The first point starts the contour with MoveTo and each later point adds a
                // straight LineTo segment, while a zero-count path stays empty.
                var path = new SKPath();
                for (int p = 0; p < pointsCount; p++)
                {
                    var x = stream.ReadFloat();
                    var y = stream.ReadFloat();
                    if (p == 0)
                    {
                        path.MoveTo(x, y);
                    }
                    else
                    {
                        path.LineTo(x, y);
                    }
                }

                message.CompletedPaths[i] = Tuple.Create(path, color);
            }

            // When no bytes remain, ImageData is not assigned and keeps whatever value the message
            // already held.
            if (stream.Length - stream.Position > 0)
            {
                message.ImageData = new byte[stream.Length - stream.Position];
                stream.Read(message.ImageData, 0, message.ImageData.Length);
            }
        }
    }
}
