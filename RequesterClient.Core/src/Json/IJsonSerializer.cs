/*
 * Declares generic JSON conversion between strings and objects of type TData.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Json
{
    public interface IJsonSerializer
    {
        TData Deserialize<TData>(string json);

        string Serialize<TData>(TData jsonObject);
    }
}
