/*
 * Exchanges the protocol version as a single byte with nothing else.
 */
using System.IO;
using SelmeVex.TeleService.RequesterClient.Core.Common;

namespace SelmeVex.TeleService.RequesterClient.Core.Messages.Serialization
{
    [SerializationStrategy(PointDataType.ProtocolVersion)]
    public class ProtocolVersionSerializer : ISerializationStrategy
    {
        public void SerializeToStream(MemoryStream stream, PointData message)
        {
            stream.WriteByte(message.ProtocolVersion);
        }

        public void DeserializeFromStream(MemoryStream stream, PointData message)
        {
            // ReadByte returns an int that is cast back to the byte field, so versions lie in the
            // range 0 to 255.
            message.ProtocolVersion = (byte)stream.ReadByte();
        }
    }
}
