/*
 * Copies an object through a JSON round trip with Json.NET, so only the members Json.NET
 * serializes carry over. A null source returns default(T).
 */
using Newtonsoft.Json;

namespace SelmeVex.TeleService.RequesterClient.Core.Common
{
    public static class CloneObject
    {
        public static T Clone<T>(T source)
        {
            if (ReferenceEquals(source, null)) return default(T);

            var stringObject = JsonConvert.SerializeObject(source);

            T copiedObject = JsonConvert.DeserializeObject<T>(stringObject);

            return copiedObject;
        }
    }
}
