/*
 * Serves both the EndLine and CancelLine message types, which share a 16-byte payload. It holds
 * the timestamp as 8 bytes of ticks, then the 8-byte line id, read back in the same order.
 */
using System;
using System.IO;
using SelmeVex.TeleService.RequesterClient.Core.Common;

namespace SelmeVex.TeleService.RequesterClient.Core.Messages.Serialization
{
    [SerializationStrategy(PointDataType.EndLine)]
    [SerializationStrategy(PointDataType.CancelLine)]
    public class EndLineSerializer : ISerializationStrategy
    {
        public void SerializeToStream(MemoryStream stream, PointData message)
        {
            stream.WriteLong(message.TimeStampUtc.Ticks);
            stream.WriteLong(message.LineId);
        }

        public void DeserializeFromStream(MemoryStream stream, PointData message)
        {
            message.TimeStampUtc = new DateTime(stream.ReadLong());
            message.LineId = stream.ReadLong();
        }
    }
}
