/*
 * Wraps Json.NET behind IJsonSerializer and swallows every exception: failed deserialization
 * yields the type's default, and failed serialization yields null. Serialization uses the settings
 * (ISO dates, indented output, optional converters), while deserialization passes only the
 * converter array.
 */
using System;
using Newtonsoft.Json;

namespace SelmeVex.TeleService.RequesterClient.Core.Json
{
    public class JsonNetSerializer : IJsonSerializer
    {
        private readonly JsonConverter[] converters;
        private readonly JsonSerializerSettings settings;

        public JsonNetSerializer()
        {
            settings = new JsonSerializerSettings()
            {
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                Formatting = Formatting.Indented
            };
        }

        /// <summary>
        /// With a non-null array, the converters are stored and also placed into the settings. A
        /// null array stores an empty converter array and returns before any settings are built.
        /// </summary>
        public JsonNetSerializer(JsonConverter[] converter)
        {
            if(converter == null)
            {
                converters = new JsonConverter[0];
                return;
            }
            else
            {
                converters = converter;
                settings = new JsonSerializerSettings()
                {
                    DateFormatHandling = DateFormatHandling.IsoDateFormat,
                    Formatting = Formatting.Indented,
                    Converters = converters
                };
            }
            
        }

        public TData Deserialize<TData>(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<TData>(json, converters);
            }
            catch (Exception)
            {
                // For reference types this is null; for value types it is their zero value.
                return default(TData);
            }
        }

        public string Serialize<TData>(TData jsonObject)
        {
            try
            {
                // Uses the configured settings, including the converters and indented
                // formatting.
                return JsonConvert.SerializeObject(jsonObject, settings);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
