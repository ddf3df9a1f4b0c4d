/*
 * Keeps a list of stored items in three layers: an in-memory list, a repository, and a remote
 * request passed in as a delegate. RequestDataFromService calls the delegate. A non-null result
 * replaces the memory list and is then written to the repository. GetCachedList fills the memory
 * list from the repository on first use. Writing a portion or removing items keeps both stores in
 * step by clearing or editing the memory list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Refit;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Model;
using SelmeVex.TeleService.RequesterClient.Core.Repository;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    public sealed class BaseListManager<T, TPk>
        where T : class, IStorableModel<TPk>, new()
    {
        private readonly ILogger logger;
        private readonly IRepository repository;
        /// <summary>
        /// Null means not loaded, so the next GetCachedList reads the repository again.
        /// </summary>
        private IList<T> memoryCachedList;

        public BaseListManager(ILogger logger, IRepository repository, Func<CancellationToken, Task<IList<T>>> requestOperator = null)
        {
            this.logger = logger.Tag(nameof(BaseListManager<T, TPk>));
            this.repository = repository;
            OperateGetListRequest = requestOperator;
        }

        public Func<CancellationToken, Task<IList<T>>> OperateGetListRequest { get; set; }

        public async Task<IList<T>> GetCachedList()
        {
            // The first call loads the list, even an empty one. Later calls return the same
            // instance until ResetData, a portion write or a service update replaces it.
            return memoryCachedList ?? (memoryCachedList = await repository.GetAllDataAsync<T>());
        }

        public async Task<IList<T>> GetFilteredList(Expression<Func<T, bool>> predicate)
        {
            return await repository.GetAllDataAsync(predicate);
        }

        public async Task CacheInDatabase(IEnumerable<T> portion = null)
        {
            if (portion == null)
            {
                // With no portion, only the memory list is written back. Nothing happens if it was
                // never loaded.
                if (memoryCachedList != null)
                {
                    await repository.InsertOrUpdateAllAsync(memoryCachedList);
                    logger.Debug($"Cashed list of {typeof(T).Name}s");
                }                
            }
            else
            {
                await repository.InsertOrUpdateAllAsync(portion.ToList());

                // Clearing here makes the next GetCachedList reread the whole table, which now
                // includes the portion, instead of returning a list that lacks it.
                memoryCachedList = null;

                logger.Debug($"Cashed portion of {typeof(T).Name}s");
            }
            
        }

        public async Task CacheInDatabase(T oneItem) => await CacheInDatabase(new []{oneItem});

        public async Task<IList<T>> RequestDataFromService(CancellationToken token)
        {
            try
            {
                logger.Verbose($"Requests service for list of {typeof(T).Name}s");

                // OperateGetListRequest must be set, through the constructor or the property,
                // before this runs.
                var response = await OperateGetListRequest(token);

                logger.Verbose($"Successfully received and processed list of {typeof(T).Name}s. Count: {response?.Count}");

                return await UpdateData(response);
            }
            catch (ApiException exception)
            {
                logger.Verbose($"No Content received for {typeof(T).Name}s request");

                // A 204 No Content becomes an empty list. Any other API error returns null, which
                // leaves the cache unchanged.
                return exception.StatusCode == HttpStatusCode.NoContent ? new List<T>() : null;
            }
        }

        public async Task RemoveItem(T item)
        {
            await repository.DeleteAsync(item);

            memoryCachedList?.Remove(item);
        }

        public async Task RemoveItem(TPk id)
        {
            // The memory list is searched first, then the repository. An id found in neither makes
            // the call a no-op.
            T item = memoryCachedList?.FirstOrDefault(x => x.Id.Equals(id))
                    ?? await repository.GetDataAsync<T>(x => x.Id.Equals(id));

            if (item == null)
            {
                return;
            }

            await repository.DeleteAsync(item);
            memoryCachedList?.Remove(item);
        }

        public void ResetData()
        {
            memoryCachedList = null;

            logger.Debug($"Reseted cache for {typeof(T).Name}s");
        }

        private async Task<IList<T>> UpdateData(IList<T> newData)
        {
            // Failed response - return without updating anything
            if (newData == null)
            {
                return null;
            }

            memoryCachedList = newData;

            // With no argument, the list just assigned is saved without clearing it, so the
            // returned list stays cached.
            await CacheInDatabase();

            return memoryCachedList;
        }
    }
}
