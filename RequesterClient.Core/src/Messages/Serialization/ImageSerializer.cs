/*
 * Sends raw image bytes for the Image message type with no header or length prefix.
 */
using System.IO;
using SelmeVex.TeleService.RequesterClient.Core.Common;

namespace SelmeVex.TeleService.RequesterClient.Core.Messages.Serialization
{
    [SerializationStrategy(PointDataType.Image)]
    public class ImageSerializer : ISerializationStrategy
    {
        public void SerializeToStream(MemoryStream stream, PointData message)
        {
            stream.Write(message.ImageData, 0, message.ImageData.Length);
        }

        public void DeserializeFromStream(MemoryStream stream, PointData message)
        {
            // The array is sized to all bytes left in the stream, so the image must fill the
            // remainder; a stream already at its end yields an empty array.
            message.ImageData = new byte[stream.Length - stream.Position];
            stream.Read(message.ImageData, 0, message.ImageData.Length);
        }
    }
}
