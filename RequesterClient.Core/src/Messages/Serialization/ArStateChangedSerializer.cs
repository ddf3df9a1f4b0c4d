/*
 * Carries a change of AR tracking state as nine bytes: the state enum cast to one byte, then the
 * 8-byte tick count of the timestamp.
 */
using System;
using System.IO;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Media;

namespace SelmeVex.TeleService.RequesterClient.Core.Messages.Serialization
{
    [SerializationStrategy(PointDataType.ArStateChanged)]
    public class ArStateChangedSerializer : ISerializationStrategy
    {
        public void SerializeToStream(MemoryStream stream, PointData message)
        {
            // Unlike most records here, the state comes before the timestamp, and the reader has
            // to use the same order.
            stream.WriteByte((byte)message.ArTrackingState);
            stream.WriteLong(message.TimeStampUtc.Ticks);
        }

        public void DeserializeFromStream(MemoryStream stream, PointData message)
        {
            message.ArTrackingState = (ArTrackingState)stream.ReadByte();
            message.TimeStampUtc = new DateTime(stream.ReadLong());
        }
    }
}
