using System.Threading.Tasks;



using TeleService.Shared.ApiModel.Ice;



namespace SelmeVex.TeleService.RequesterClient.Core.CallHandling

{

    /// <summary>
    /// Cache for relay server lists.
    /// </summary>
    public interface IIceServerCache

    {

        /// <summary> Clears the cache. </summary>

        Task ClearCache();



        /// <summary> Returns ice servers. Can be fetched from cache or from the server. </summary>

        /// <param name="forceFetch">If true, ignore cached values and refetch.</param>

        Task<IceServers> GetCachedIceServers(bool forceFetch = false);

    }

}
