/*
 * Encodes a timestamped set of colored AR anchors into a binary record and rebuilds it, for the
 * ArPointers message type. The record is 8 bytes of timestamp ticks, a 4-byte RTP sequence number,
 * a one-byte anchor count, and then 24 bytes per anchor. Each anchor is its color as alpha, red,
 * green and blue, then X and Y floats, an 8-byte id and a scale float. The serialize and
 * deserialize methods must keep this field order in step.
 */
using System;
using System.IO;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Common.Ar;
using SkiaSharp;

namespace SelmeVex.TeleService.RequesterClient.Core.Messages.Serialization
{
    [SerializationStrategy(PointDataType.ArPointers)]
    public class ArPointersSerializer : ISerializationStrategy
    {
        public void SerializeToStream(MemoryStream stream, PointData message)
        {
            stream.WriteLong(message.TimeStampUtc.Ticks);
            stream.WriteInt(message.RtpSequenceNumber);

            // The count takes a single byte, so the reader sizes its array from 0 to 255 entries;
            // two anchors give 8 + 4 + 1 + 2 × 24 = 61 bytes.
            stream.WriteByte((byte) message.ArAnchors.Length);
            foreach (var (anchor, color) in message.ArAnchors)
            {
                stream.WriteByte(color.Alpha);
                stream.WriteByte(color.Red);
                stream.WriteByte(color.Green);
                stream.WriteByte(color.Blue);

                stream.WriteFloat(anchor.X);
                stream.WriteFloat(anchor.Y);

                stream.WriteLong(anchor.Id);
                stream.WriteFloat(anchor.Scale);
            }
        }

        public void DeserializeFromStream(MemoryStream stream, PointData message)
        {
            message.TimeStampUtc = new DateTime(stream.ReadLong());
            message.RtpSequenceNumber = stream.ReadInt();

            var len = (byte) stream.ReadByte();
            var arAnchors = new Tuple<ArAnchor, SKColor>[len];
            for (int i = 0; i < len; i++)
            {
                var alpha = (byte) stream.ReadByte();
                var r = (byte) stream.ReadByte();
                var g = (byte) stream.ReadByte();
                var b = (byte) stream.ReadByte();
                // The bytes arrive alpha first, but SKColor takes red, green, blue and then alpha,
                // so they are reordered here.
                var color = new SKColor(r, g, b, alpha);

                var x = stream.ReadFloat();
                var y = stream.ReadFloat();
                var id = stream.ReadLong();
                var scale = stream.ReadFloat();

                var anchor = new ArAnchor(x, y, id, scale);
                arAnchors[i] = new Tuple<ArAnchor, SKColor>(anchor, color);
            }

            message.ArAnchors = arAnchors;
        }
    }
}
