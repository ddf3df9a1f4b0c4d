/*
 * Serves both the Point and NewLine message types with one 28-byte record. It holds timestamp
 * ticks, the 8-byte line id, X and Y floats, and four color bytes. The reader fills the same
 * PointData fields in the same order.
 */
using System;
using System.IO;
using SelmeVex.TeleService.RequesterClient.Core.Common;

namespace SelmeVex.TeleService.RequesterClient.Core.Messages.Serialization
{
    [SerializationStrategy(PointDataType.Point)]
    [SerializationStrategy(PointDataType.NewLine)]
    public class LinePointSerializer : ISerializationStrategy
    {
        public void SerializeToStream(MemoryStream stream, PointData message)
        {
            stream.WriteLong(message.TimeStampUtc.Ticks);
            stream.WriteLong(message.LineId);
            stream.WriteFloat(message.PointX);
            stream.WriteFloat(message.PointY);
            // Color goes out as alpha, red, green and blue, the same channel fields that GetColor
            // and SetColor convert to and from SKColor.
            stream.WriteByte(message.ColorAlpha);
            stream.WriteByte(message.ColorRed);
            stream.WriteByte(message.ColorGreen);
            stream.WriteByte(message.ColorBlue);
        }

        public void DeserializeFromStream(MemoryStream stream, PointData message)
        {
            message.TimeStampUtc = new DateTime(stream.ReadLong());
            message.LineId = stream.ReadLong();
            message.PointX = stream.ReadFloat();
            message.PointY = stream.ReadFloat();
            // Each ReadByte result is an int and is cast back to the byte-sized channel field.
            message.ColorAlpha = (byte)stream.ReadByte();
            message.ColorRed = (byte)stream.ReadByte();
            message.ColorGreen = (byte)stream.ReadByte();
            message.ColorBlue = (byte)stream.ReadByte();
        }
    }
}
