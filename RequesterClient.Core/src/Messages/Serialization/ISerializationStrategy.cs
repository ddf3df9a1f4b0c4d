/*
 * Declares writing a PointData into a MemoryStream and filling an existing PointData from one.
 */
using System.IO;
using SelmeVex.TeleService.RequesterClient.Core.Common;

namespace SelmeVex.TeleService.RequesterClient.Core.Messages.Serialization
{
    public interface ISerializationStrategy
    {
        void SerializeToStream(MemoryStream stream, PointData message);

        void DeserializeFromStream(MemoryStream stream, PointData message);
    }
}
