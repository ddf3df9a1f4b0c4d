/*
 * Serves both the UndoLine and Unfreeze message types, whose only payload is the timestamp as 8
 * bytes of ticks. The rebuilt DateTime comes only from those ticks, so its Kind is not carried.
 */
using System;
using System.IO;
using SelmeVex.TeleService.RequesterClient.Core.Common;

namespace SelmeVex.TeleService.RequesterClient.Core.Messages.Serialization
{
    [SerializationStrategy(PointDataType.UndoLine)]
    [SerializationStrategy(PointDataType.Unfreeze)]
    public class UndoLineSerializer : ISerializationStrategy
    {
        public void SerializeToStream(MemoryStream stream, PointData message)
        {
            stream.WriteLong(message.TimeStampUtc.Ticks);
        }

        public void DeserializeFromStream(MemoryStream stream, PointData message)
        {
            message.TimeStampUtc = new DateTime(stream.ReadLong());
        }
    }
}
