/*
 * Writes a pointer position as a 20-byte record: timestamp ticks, X and Y floats, and color bytes
 * in alpha, red, green and blue order.
 */
using System;
using System.IO;
using SelmeVex.TeleService.RequesterClient.Core.Common;

namespace SelmeVex.TeleService.RequesterClient.Core.Messages.Serialization
{
    /// <summary>
    /// Use for Pointer, RemoteArPointer
    /// </summary>
    [SerializationStrategy(PointDataType.Pointer)]
    [SerializationStrategy(PointDataType.RemoteArPointer)]
    public class PointerSerializer : ISerializationStrategy
    {
        public void SerializeToStream(MemoryStream stream, PointData message)
        {
            // The layout matches the line-point record without its line id, so the two record
            // kinds cannot be read with each other's serializer.
            stream.WriteLong(message.TimeStampUtc.Ticks);
            stream.WriteFloat(message.PointX);
            stream.WriteFloat(message.PointY);
            stream.WriteByte(message.ColorAlpha);
            stream.WriteByte(message.ColorRed);
            stream.WriteByte(message.ColorGreen);
            stream.WriteByte(message.ColorBlue);
        }

        public void DeserializeFromStream(MemoryStream stream, PointData message)
        {
            // Fields are read back in exactly the order written, and each color byte is cast down
            // from ReadByte's int result.
            message.TimeStampUtc = new DateTime(stream.ReadLong());
            message.PointX = stream.ReadFloat();
            message.PointY = stream.ReadFloat();
            message.ColorAlpha = (byte)stream.ReadByte();
            message.ColorRed = (byte)stream.ReadByte();
            message.ColorGreen = (byte)stream.ReadByte();
            message.ColorBlue = (byte)stream.ReadByte();
        }
    }

}
