/*
 * Fetches realms from the API page by page, caches them in the repository through a
 * BaseListManager, and keeps an in-memory lookup from realm id to realm. RequestRealms is the
 * fetch callback given to the list manager, and LoadAndCacheRealms drives it and rebuilds the
 * lookup. GetRealmById fills the lookup from the cache first and falls back to a full server load
 * for ids it does not know. The other methods build a selection sheet keyed by realm name and find
 * the realms a contact shares with the current account.
 */
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Model.Contacts;
using SelmeVex.TeleService.RequesterClient.Core.Model.Realm;
using SelmeVex.TeleService.RequesterClient.Core.Repository;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    public class RealmManager : IRealmManager
    {
        private readonly ILogger logger;
        private readonly IApiService apiService;
        private readonly IAccountManager accountManager;
        private readonly BaseListManager<Realm, Guid> realmManager;
        /// <summary>
        /// Null until the first id lookup or server load fills it.
        /// </summary>
        private IDictionary<Guid, Realm> realmsByRealmId;

        public RealmManager(ILogger logger, IRepository repository, IApiService apiService, IAccountManager accountManager)
        {
            this.logger = logger.Tag(nameof(RealmManager));
            this.apiService = apiService;
            this.accountManager = accountManager;
            // RequestRealms is passed in as the function the list manager calls to fetch fresh
            // data.
            realmManager = new BaseListManager<Realm, Guid>(this.logger, repository, RequestRealms);
        }

        public async Task<IList<Realm>> GetCachedRealms()
        {
            var result = await realmManager.GetCachedList();
            // An empty cache counts as a failure and throws instead of returning an empty list.
            if (!result.Any())
            {
                throw new Exception("Unable to load realms from cache");
            }
            return result;
        }

        public async Task<IList<Realm>> LoadAndCacheRealms(CancellationToken cancellationToken)
        {
            var result = await realmManager.RequestDataFromService(cancellationToken);

            // The lookup is rebuilt before the empty check, so an empty server result leaves it
            // empty and then throws. ToDictionary throws if two realms share an Id.
            realmsByRealmId = result.ToDictionary(r => r.Id);
            if (!result.Any())
            {
                throw new Exception("Unable to load realms from server");
            }
            return result;
        }

        public async Task<Realm> GetRealmById(Guid id, CancellationToken cancellationToken)
        {
            if (realmsByRealmId == null)
            {
                var result = await realmManager.GetCachedList();
                realmsByRealmId = result.ToDictionary(r => r.Id);
            }

            if (realmsByRealmId.TryGetValue(id, out Realm realm))
            {
                return realm;
            }

            // An unknown id triggers a full reload from the server. Any exception it throws,
            // including the one for an empty result, reaches the caller.
            await LoadAndCacheRealms(cancellationToken);

            // If the id is still missing, the failed TryGetValue leaves realm null, and null is
            // returned.
            realmsByRealmId?.TryGetValue(id, out realm);


            return realm;
        }

        /// <summary>
        /// Ids that resolve to no realm are skipped. Each unknown id may cause its own server
        /// reload. Add throws if two realms have the same FullName, because that name is the key.
        /// </summary>
        public async Task<Dictionary<string, AutomationIdContainer<Realm>>> GetSelectionSheetForRealmIds(IList<Guid> selectableRealmIds)
        {
            var sheet = new Dictionary<string, AutomationIdContainer<Realm>>();
            foreach (var id in selectableRealmIds)
            {
                var realm = await GetRealmById(id, CancellationToken.None);

                if (realm != null)
                {
                    sheet.Add(realm.FullName, AutomationIdContainer<Realm>.Create(realm, realm.FullName));
                }
            }
            return sheet;
        }

        public void Reset()
        {
            realmManager.ResetData();
        }

        public async Task<IList<Guid>> GetSharedRealmIdsForContact(Contact contact)
        {
            var sharedRealmIds = new List<Guid>();
            if (contact == null)
            {
                return sharedRealmIds;
            }
            var accountModel = await accountManager.GetCachedAccountModel();
            // Intersect keeps the order of contact.RealmIds and drops duplicates. A null contact
            // returns an empty list without reading the account.
            sharedRealmIds = contact.RealmIds.Intersect(accountModel.RealmIds).ToList();


            return sharedRealmIds;
        }

        /// <summary>
        /// Requests pages of 25 and stops on the first missing page, a page shorter than 25, or
        /// once the collected count equals TotalCount. For example, with a TotalCount of 60, pages
        /// 1 and 2 add 50 realms and page 3 returns 10, which stops the loop at 60. With a
        /// TotalCount of 50, the loop stops after page 2 without asking for page 3.
        /// </summary>
        private async Task<IList<Realm>> RequestRealms(CancellationToken cancellationToken)
        {
            var page = 1;
            var canLoadMore = true;
            var realms = new List<Realm>();
            while (canLoadMore)
            {
                var realmResult = await apiService.GetRealms(page, 25, cancellationToken: cancellationToken);
                if (realmResult?.PageList != null)
                {
                    if (realmResult.PageList.Count < 25)
                    {
                        canLoadMore = false;
                    }
                    realms.AddRange(realmResult.PageList.Select(x => new Realm(x)));
                    page++;
                    if ((ulong)realms.Count == realmResult.TotalCount)
                    {
                        canLoadMore = false;
                    }
                }
                else
                {
                    canLoadMore = false;
                }
            }
            return realms;
        }
    }
}
