using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Model.Contacts;
using SelmeVex.TeleService.RequesterClient.Core.Model.Realm;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    /// <summary>
    /// Loads realms from cache or server and builds selection sheets for realm ids.
    /// </summary>
    public interface IRealmManager
    {
        /// <summary>
        /// Fetches all cached realms
        /// </summary>
        /// <returns>All cached realms. Can be an empty list.</returns>
        Task<IList<Realm>> GetCachedRealms();

        /// <summary>
        /// Loads all realms from the server AND caches them in database
        /// </summary>
        Task<IList<Realm>> LoadAndCacheRealms(CancellationToken cancellationToken);

        /// <summary>
        /// Gets a specific realm. Either from database if present or loads it from the server.
        /// </summary>
        Task<Realm> GetRealmById(Guid id, CancellationToken cancellationToken);

        /// <summary>
        /// Retrieves a list of all the Shared Realms for a Contact
        /// </summary>
        /// <param name="contact">The contact for which you want to retrieve the shared realm</param>
        Task<IList<Guid>> GetSharedRealmIdsForContact(Contact contact);

        /// <summary>
        /// Given a AgentRealmId-Collection, all equal or lower realms will be removed from the result
        /// </summary>
        /// <param name="selectableRealmIds"></param>
        /// <returns>Dictionary containing a cleaned up sheet of realms with unique AutomationIds. Every realm will contain all its children.</returns>
        Task<Dictionary<string, AutomationIdContainer<Realm>>> GetSelectionSheetForRealmIds(IList<Guid> selectableRealmIds);

        /// <summary>
        /// Resets the state of the RealmManager. Required on logout.
        /// </summary>
        void Reset();
    }
}
