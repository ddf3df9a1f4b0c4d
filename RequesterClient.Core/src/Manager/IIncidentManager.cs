using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    /// <summary>
    /// Holds the selected incident, its subtitle and participants.
    /// </summary>
    public interface IIncidentManager
    {
        /// <summary>
        /// The currently selected <see cref="Incident"/>
        /// </summary>
        Incident SelectedIncident { get; }

        /// <summary>
        /// The subtitle of the selected incident
        /// </summary>
        string IncidentSubTitle { get; }

        /// <summary>
        /// The participants of the selected incident
        /// </summary>
        ReadOnlyCollection<ProfileModel> IncidentParticipants { get; }

        /// <summary>
        /// Selects an incident from a list of incidents.
        /// </summary>
        /// <param name="incident">The incident to be selected from the cached or server incidents</param>
        Task SelectIncident(Incident incident);

        /// <summary>
        /// Resets the incident manager
        /// </summary>
        void Reset();

        /// <summary>
        /// Forces the incident manager to update the participants of the selected incident to the server
        /// </summary>
        Task UpdateParticipants();

        /// <summary>
        /// Fired when the selected incident changed
        /// </summary>
        event EventHandler SelectedIncidentChanged;

        /// <summary>
        /// Fired when the selected incident was updated, without changes to the id
        /// </summary>
        event EventHandler SelectedIncidentUpdated;
    }
}
