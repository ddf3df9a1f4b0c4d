/*
 * Handles the ClearAllLines message type, whose payload is empty. Both methods leave the stream
 * and the message untouched, so the message type alone carries the meaning.
 */
using System.IO;
using SelmeVex.TeleService.RequesterClient.Core.Common;

namespace SelmeVex.TeleService.RequesterClient.Core.Messages.Serialization
{
    [SerializationStrategy(PointDataType.ClearAllLines)]
    public class ClearAllLinesSerializer : ISerializationStrategy
    {
        public void SerializeToStream(MemoryStream stream, PointData message)
        {
        }

        public void DeserializeFromStream(MemoryStream stream, PointData message)
        {
        }
    }
}
