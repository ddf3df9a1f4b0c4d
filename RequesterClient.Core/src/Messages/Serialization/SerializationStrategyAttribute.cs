/*
 * Marks a serializer class with a message type it handles. AllowMultiple lets one class claim
 * several types, and the registry's static constructor reads each instance.
 */
using System;
using SelmeVex.TeleService.RequesterClient.Core.Common;

namespace SelmeVex.TeleService.RequesterClient.Core.Messages.Serialization
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class SerializationStrategyAttribute : Attribute
    {
        public PointDataType DataMessageType { get; }

        public SerializationStrategyAttribute(PointDataType dataMessageType)
        {
            DataMessageType = dataMessageType;
        }
    }
}
