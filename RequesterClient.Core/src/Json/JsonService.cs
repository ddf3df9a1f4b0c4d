/*
 * Static facade that holds one process-wide serializer, chosen through one of the Set methods.
 * Serialize and Deserialize delegate to it and throw if none has been set. Each Set call replaces
 * the previous serializer for all callers.
 */
using System;
using Newtonsoft.Json;

namespace SelmeVex.TeleService.RequesterClient.Core.Json
{
    public static class JsonService
    {
        private static IJsonSerializer serializer;

        public static void SetJsonNetSerializer()
        {
            serializer = new JsonNetSerializer();
        }

        public static void SetJsonNetSerializer(JsonConverter[] converter)
        {
            serializer = new JsonNetSerializer(converter);
        }

        public static void SetJsonNetSerializer(JsonConverter converter)
        {
            // Wraps the single converter in a one-element array and reuses the array overload.
            SetJsonNetSerializer(new JsonConverter[] { converter });
        }

        public static void SetJsonSerializer(IJsonSerializer usedSerializer)
        {
            serializer = usedSerializer;
        }

        public static TData Deserialize<TData>(string json)
        {
            if (serializer == null)
            {
                // Thrown when no serializer has been configured yet.
                throw new ArgumentNullException("JsonService.Deserialize(): Serializer must not be null");
            }
            return serializer.Deserialize<TData>(json);
        }

        public static string Serialize<TData>(TData jsonObject)
        {
            if (serializer == null)
            {
                throw new ArgumentNullException("JsonService.Serialize(): Serializer must not be null");
            }
            return serializer.Serialize<TData>(jsonObject);
        }
	}
}
