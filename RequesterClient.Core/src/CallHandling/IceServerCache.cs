/*
 * Caches the ICE server list fetched through signalling and reuses it until it expires or a caller
 * forces a refetch. A one-slot semaphore serializes reads, refreshes and clears, so at most one
 * fetch runs at a time.
 */
using System;

using System.Linq;

using System.Threading.Tasks;

using SelmeVex.TeleService.RequesterClient.Core.Conference;

using SelmeVex.TeleService.RequesterClient.Core.Logger;



using TeleService.Shared.ApiModel.Ice;



namespace SelmeVex.TeleService.RequesterClient.Core.CallHandling

{

    public class IceServerCache : IIceServerCache

    {

        private readonly ISignalling signalling;

        private readonly ILogger logger;

        /// <summary>
        /// Null means the next request fetches again.
        /// </summary>
        private IceServers cachedIceServers;

        private readonly System.Threading.SemaphoreSlim semaphore = new System.Threading.SemaphoreSlim(1, 1);



        public IceServerCache(ISignalling signalling, ILogger logger)

        {

            this.signalling = signalling;

            this.logger = logger;

        }



        public async Task ClearCache()

        {

            // Waits at most 5000 ms; on timeout it returns without clearing the cache.
            if (!await semaphore.WaitAsync(5000))

            {

                return;

            }



            this.cachedIceServers = null;

            semaphore.Release();

        }



        public async Task<IceServers> GetCachedIceServers(bool forceFetch = false)

        {

            // Here a 5000 ms wait timeout throws instead.
            if (!await semaphore.WaitAsync(5000))

            {

                throw new Exception("Not able to fetch ice servers");

            }



            try

            {

                // Refetches when forced, when nothing is cached, or when Expiration is earlier
                // than the current UTC time.
                if (forceFetch || cachedIceServers == null || cachedIceServers.Expiration < DateTime.UtcNow)

                {

                    try

                    {

                        this.cachedIceServers = await this.signalling.GetIceServers();

                        this.logger.Debug("Updated iceServers:\n" + this.cachedIceServers.Urls?.Aggregate((u1, u2) => u1 + "\n" + u2));

                    }

                    catch (Exception e)

                    {

                        // Clearing on failure makes the next call fetch again; the error is
                        // rethrown as a SignalException with code -1 and the original message.
                        this.cachedIceServers = null;

                        this.logger.Error("Failed to update ice servers", e);

                        throw new SignalException(-1, e.Message);

                    }

                }



                return this.cachedIceServers;

            }

            finally

            {

                // Released in finally, so a failed fetch does not block later calls.
                semaphore.Release();

            }

        }

    }

}
