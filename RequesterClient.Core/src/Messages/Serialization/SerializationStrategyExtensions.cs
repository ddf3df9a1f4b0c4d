/*
 * Maps each message type to its serializer and supplies the binary read and write helpers the
 * serializers share. The static constructor walks a fixed list of serializer classes and reads
 * their SerializationStrategy attributes. It stores one lazily created instance per message type,
 * which GetSerializer then hands out. The numeric helpers go through BitConverter and reverse
 * bytes on big-endian hosts, so the wire format is little-endian everywhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SkiaSharp;

namespace SelmeVex.TeleService.RequesterClient.Core.Messages.Serialization
{
    public static class SerializationStrategyExtensions
    {
        static SerializationStrategyExtensions()
        {
            // Only classes listed here are registered; an attributed serializer missing from this
            // list makes GetSerializer throw for its types.
            Type[] serializerTypes =
            {
                typeof(EndLineSerializer),
                typeof(LinePointSerializer),
                typeof(UndoLineSerializer),
                typeof(ProtocolVersionSerializer),
                typeof(ClearAllLinesSerializer),
                typeof(ImageSerializer),
                typeof(PointerSerializer),
                typeof(CallStateModeratorSerializer),
                typeof(ArPointersSerializer),
                typeof(ArStateChangedSerializer),
            };

            foreach (var serializerType in serializerTypes)
            {
                var customAttributes = serializerType.GetTypeInfo().GetCustomAttributes<SerializationStrategyAttribute>();
                foreach (var attribute in customAttributes)
                {
                    // Dictionary.Add throws if two attributes name the same message type, which
                    // fails the type initializer. Each type gets its own Lazy, so a class with two
                    // attributes is created once per type.
                    SerializationStrategies.Add(attribute.DataMessageType, new Lazy<ISerializationStrategy>(() => (ISerializationStrategy)Activator.CreateInstance(serializerType)));
                }
            }
        }

        /// <summary>
        /// Static field initializers run before the static constructor body, so the dictionary
        /// already exists when the loop adds to it.
        /// </summary>
        private static readonly Dictionary<PointDataType, Lazy<ISerializationStrategy>> SerializationStrategies =
            new Dictionary<PointDataType, Lazy<ISerializationStrategy>>();

        public static ISerializationStrategy GetSerializer(this PointDataType dataMessageType)
        {
            if (!SerializationStrategies.ContainsKey(dataMessageType))
            {
                throw new Exception($"No serialization strategy found for message type: {dataMessageType}. Please register your serializer type in {nameof(SerializationStrategyExtensions)}");
            }

            // Value creates the serializer on the first request for this type and returns that
            // same instance on later calls.
            return SerializationStrategies[dataMessageType].Value;
        }

        /// <summary>
        /// On big-endian hosts a new reversed array is returned, and on little-endian hosts the
        /// input array comes back unchanged.
        /// </summary>
        public static byte[] AdjustEndianness(this byte[] data)
        {
            if (!BitConverter.IsLittleEndian)
                data = data.Reverse().ToArray();

            return data;
        }

        public static void WriteLong(this MemoryStream stream, long value)
        {
            var data = BitConverter.GetBytes(value).AdjustEndianness();
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Reads 8 bytes and applies the same byte-order adjustment as WriteLong so values
        /// round-trip; for example 1 travels as 01 followed by seven 00 bytes.
        /// </summary>
        public static long ReadLong(this MemoryStream source)
        {
            var data = new byte[8];
            source.Read(data, 0, data.Length);
            return BitConverter.ToInt64(data.AdjustEndianness(), 0);
        }

        public static void WriteFloat(this MemoryStream stream, float value)
        {
            var data = BitConverter.GetBytes(value).AdjustEndianness();
            stream.Write(data, 0, data.Length);
        }

        public static float ReadFloat(this MemoryStream source)
        {
            var data = new byte[4];
            source.Read(data, 0, data.Length);
            return BitConverter.ToSingle(data.AdjustEndianness(), 0);
        }

        public static void WriteUShort(this MemoryStream stream, ushort value)
        {
            var data = BitConverter.GetBytes(value).AdjustEndianness();
            stream.Write(data, 0, data.Length);
        }

        public static ushort ReadUShort(this MemoryStream source)
        {
            var data = new byte[2];
            source.Read(data, 0, data.Length);
            return BitConverter.ToUInt16(data.AdjustEndianness(), 0);
        }

        public static void WriteInt(this MemoryStream stream, int value)
        {
            var data = BitConverter.GetBytes(value).AdjustEndianness();
            stream.Write(data, 0, data.Length);
        }

        public static int ReadInt(this MemoryStream source)
        {
            var data = new byte[4];
            source.Read(data, 0, data.Length);
            return BitConverter.ToInt32(data.AdjustEndianness(), 0);
        }

        /// <summary>
        /// Guid bytes skip AdjustEndianness, because ToByteArray and the Guid(byte[]) constructor
        /// in ReadGuid use the same layout.
        /// </summary>
        public static void WriteGuid(this MemoryStream stream, Guid value)
        {
            var data = value.ToByteArray();
            stream.Write(data, 0, 16);
        }

        public static Guid ReadGuid(this MemoryStream source)
        {
            var data = new byte[16];
            source.Read(data, 0, 16);
            return new Guid(data);
        }

        /// <summary>
        /// SKColor's constructor takes red, green, blue and then alpha, unlike the alpha-first
        /// order used on the wire.
        /// </summary>
        public static SKColor GetColor(this PointData data)
        {
            return new SKColor(data.ColorRed, data.ColorGreen, data.ColorBlue, data.ColorAlpha);
        }

        public static void SetColor(this PointData data, SKColor color)
        {
            data.ColorRed = color.Red;
            data.ColorBlue = color.Blue;
            data.ColorGreen = color.Green;
            data.ColorAlpha = color.Alpha;
        }
    }
}
