using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Common.EventArgs;
using SelmeVex.TeleService.RequesterClient.Core.Model.Contacts;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    /// <summary>
    /// Reads and writes contacts, incidents and participants against the local cache and the
    /// server.
    /// </summary>
    public interface IDataManager
    {
        /// <summary>
        /// Event that is raised when an incident has been updated. This
        /// is the case if the local incident was updated. If the incident
        /// could not be found locally, this event will not be fired.
        /// </summary>
        event EventHandler<UpdateIncidentEventArgs> IncidentUpdated;

        /// <summary>
        /// Raised when an incident is removed.
        /// </summary>
        event EventHandler<RemoveIncidentEventArgs> IncidentRemoved;

        /// <summary>
        /// Caches a contact to the database.
        /// </summary>
        /// <param name="contact">The contact to cache.</param>
        Task CacheContact(Contact contact);

        /// <summary>
        /// Retrieves the last cached contacts.
        /// </summary>
        /// <returns>The list of cached contacts. Might be empty in case of an error.</returns>
        Task<IList<Contact>> GetCachedContacts();

        /// <summary>
        /// Fetches all contacts from the server, overwrites the local ones and returns them.
        /// The server request is cancellable via the passed in cancellation token.
        /// </summary>
        /// <returns>The list of available contacts. Empty if any exception occurs.</returns>
        Task<IList<Contact>> RequestAllContacts(CancellationToken token = default);

        /// <summary>
        /// Gets all last incidents from the database.
        /// </summary>
        /// <returns>The list of all cached incident</returns>
        Task<IList<Incident>> GetCachedIncidents();

        /// <summary>
        /// Fetches all incidents from the server, overwrites the local ones and returns them.
        /// The server request is cancellable via the passed in cancellation token.
        /// This call may not retrieve all incidents. It will apply the default filter for the current user.
        /// </summary>
        /// <returns>The list of available contacts. Empty if any exception occurs.</returns>
        Task<IList<Incident>> RequestAllIncidents(CancellationToken token = default);

        /// <summary>
        /// Resets the state of the DataManager. Required on logout.
        /// </summary>
        void ResetData();

        /// <summary>
        /// Gets all last cached incidents for the specified contacts from the database.
        /// </summary>
        /// <returns>The list of all cached incident for the contact in the database</returns>
        Task<IList<Incident>> GetCachedContactIncidents(Guid contactId);

        /// <summary>
        /// Fetches all incidents per contact from the server, overwrites the local ones and returns them.
        /// The server request is cancellable via the passed in cancellation token.
        /// </summary>
        /// <returns>The list of available contacts. Empty if any exception occurs.</returns>
        Task<IList<Incident>> RequestContactIncidents(Guid contactId, CancellationToken token = default);

        /// <summary>
        /// Creates a incident on the server
        /// </summary>
        /// <param name="owner">The owner of the incident</param>
        /// <param name="realmId">The realmId of the incident</param>
        /// <param name="title">The title of the incident</param>
        /// <param name="token">Defines a cancel operation</param>
        Task<Incident> CreateIncident(Guid? owner, Guid? realmId, string title, CancellationToken token = default);

        /// <summary>
        /// Deletes a contact on the server and locally
        /// </summary>
        /// <param name="contact">The contact to delete</param>
        /// <param name="token">Defines a cancel operation</param>
        Task DeleteContact(Contact contact, CancellationToken token = default);

        /// <summary>
        /// Marks a contact as Favourite, and changes the status on the server and locally
        /// </summary>
        /// <param name="contact">The contact to change the favourite state</param>
        /// <param name="token"></param>
        Task ChangeContactFavourite(Contact contact, CancellationToken token = default);

        /// <summary>
        /// Gets a selected incident by id.
        /// </summary>
        /// <param name="incidentId">Id of the incident</param>
        /// <param name="token">Defines a cancel operation</param>
        Task<Incident> GetCachedIncident(long incidentId, CancellationToken token = default);

        /// <summary>
        /// Gets a full dataset of participants from the backend
        /// </summary>
        /// <param name="profileIds">An array of prfile ids for which we desire data</param>
        /// <param name="forceUpdate">Force the method to retrieve data from the backend</param>
        /// <param name="cancellationToken">Defines a cancel operation</param>
        Task<IList<ProfileModel>> GetParticipants(IReadOnlyCollection<Guid> profileIds, bool forceUpdate = false, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets a participant from backend for a specific profile id
        /// </summary>
        /// <param name="profileId">The profile id for which we request data from the backend</param>
        /// <param name="forceUpdate">Force the method to retrieve data from the backend</param>
        /// <param name="cancellationToken">Defines a cancel operation</param>
        Task<ProfileModel> GetParticipant(Guid profileId, bool forceUpdate = false, CancellationToken cancellationToken = default);

        /// <summary>
        /// Updates a incident from the server and return updated incident
        /// </summary>
        /// <param name="incidentId">The id of the incident that should be updated</param>
        Task<Incident> UpdateIncident(long incidentId);

        /// <summary>
        /// Updates the supplied incident
        /// </summary>
        /// <param name="incident">The incident that should be updated</param>
        Task<Incident> UpdateIncident(Incident incident, bool incidentChanged, bool updatedParticipants);

        /// <summary>
        /// Leaves the supplied incident. Needs to update the incident with <see cref="UpdateIncident(Incident, bool, bool)" /> afterwards.
        /// </summary>
        /// <param name="incident">The incident that be left</param>
        /// <param name="cancellationToken">Defines a cancel operation</param>
        Task LeaveIncident(Incident incident, CancellationToken cancellationToken = default);

        /// <summary>
        /// Archives the supplied incident for the local user only
        /// </summary>
        /// <param name="incident">The incident that be left</param>
        /// <param name="cancellationToken">Defines a cancel operation</param>
        Task ArchiveIncident(Incident incident, CancellationToken cancellationToken = default);
    }
}
