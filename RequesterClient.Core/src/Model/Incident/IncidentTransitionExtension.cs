/*
 * Works out which status changes a user may apply to an incident, and carries out the one they
 * choose. The per-role builders map localized labels to transitions tagged with UI automation ids.
 * The entry method shows these as an action sheet and asks for confirmation before archiving. It
 * then hands the choice to the method that calls the API and records the result through the data
 * manager, and it returns the applied transition, or Unknown when nothing was applied.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using TeleService.Shared.Permissions;
using TeleService.Shared.Types;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.Incident
{
    public static class IncidentTransitionExtension
    {
        /// <summary>
        /// Only technicians and experts get options; any other user type receives an empty
        /// dictionary, which the caller treats as nothing to offer.
        /// </summary>
        public static IDictionary<string, AutomationIdContainer<IncidentTransition>> GetPossibleIncidentStatusTransitions(this Incident incident, AccountModel account)
        {
            switch (account.UserType)
            {
                case UserType.Technician:
                    return GetStatusTransitionForTechnician(incident, account);

                case UserType.Expert:
                    return GetStatusTransitionForExpert(incident, account);

                default:
                    return new Dictionary<string, AutomationIdContainer<IncidentTransition>>();
            }
        }

        /// <summary>
        /// Close, Accept and Reopen copy the server's answer into this incident before saving;
        /// Archive goes straight to the data manager; any other transition value does nothing.
        /// </summary>
        public static async Task ChangeIncidentStatus(this Incident incident, Guid userId, IncidentTransition transition, IApiService apiService, IDataManager manager)
        {
            switch (transition)
            {
                case IncidentTransition.Close:
                    incident.CopyFields(new Incident(await apiService.CloseIncident(incident.Id), userId));
                    await manager.UpdateIncident(incident, true, false);
                    break;

                case IncidentTransition.Accept:
                    incident.CopyFields(new Incident(await apiService.AcceptIncident(incident.Id), userId));
                    // Unlike Close and Reopen, Accept passes true as the third argument of
                    // UpdateIncident.
                    await manager.UpdateIncident(incident, true, true);
                    break;

                case IncidentTransition.Reopen:
                    incident.CopyFields(new Incident(await apiService.ReopenIncident(incident.Id), userId));
                    await manager.UpdateIncident(incident, true, false);
                    break;

                case IncidentTransition.Archive:
                    await manager.ArchiveIncident(incident);
                    break;
            }
        }

        private static IDictionary<string, AutomationIdContainer<IncidentTransition>> GetStatusTransitionForExpert(Incident incident, AccountModel account)
        {
            var possibleStatus = new Dictionary<string, AutomationIdContainer<IncidentTransition>>();

            // For experts the options follow the status: Open offers Accept and Close, InProgress
            // offers Close, Closed offers Reopen, and any other status offers none of these.
            switch (incident.Status)
            {
                case IncidentStatus.Open:
                    // Keys are the display labels, so Add throws if two labels in one dictionary
                    // are the same.
                    possibleStatus.Add(AppResources.IncidentTransitionAccept, AutomationIdContainer<IncidentTransition>.Create(IncidentTransition.Accept, "incidentListScreen_optionsAccept_button"));
                    possibleStatus.Add(AppResources.IncidentTransitionClose, AutomationIdContainer<IncidentTransition>.Create(IncidentTransition.Close, "incidentListScreen_optionsClose_button"));
                    break;
                case IncidentStatus.InProgress:
                    possibleStatus.Add(AppResources.IncidentTransitionClose, AutomationIdContainer<IncidentTransition>.Create(IncidentTransition.Close, "incidentListScreen_optionsClose_button"));
                    break;
                case IncidentStatus.Closed:
                    possibleStatus.Add(AppResources.IncidentTransitionReopen, AutomationIdContainer<IncidentTransition>.Create(IncidentTransition.Reopen, "incidentListScreen_optionsReopen_button"));
                    break;
            }

            // Archive depends only on the permission and not on the status, so an expert who holds
            // the permission sees it even when no status change applies.
            if (account.HasPermission(Permission.ArchiveIncidents))
            {
                possibleStatus.Add(AppResources.IncidentTransitionArchive, AutomationIdContainer<IncidentTransition>.Create(IncidentTransition.Archive, "incidentListScreen_optionsArchive_button"));
            }

            return possibleStatus;
        }

        private static IDictionary<string, AutomationIdContainer<IncidentTransition>> GetStatusTransitionForTechnician(Incident incident, AccountModel account)
        {
            var possibleStatus = new Dictionary<string, AutomationIdContainer<IncidentTransition>>();
            // Technicians get no options at all, not even Archive, on incidents they did not
            // create.
            if (incident.Creator != account.Id)
            {
                return possibleStatus;
            }

            switch (incident.Status)
            {
                case IncidentStatus.Open:
                    // Open and InProgress both offer only Close to the creating technician; Accept
                    // is never offered on this path.
                    possibleStatus.Add(AppResources.IncidentTransitionClose, AutomationIdContainer<IncidentTransition>.Create(IncidentTransition.Close, "incidentListScreen_optionsClose_button"));
                    break;
                case IncidentStatus.InProgress:
                    possibleStatus.Add(AppResources.IncidentTransitionClose, AutomationIdContainer<IncidentTransition>.Create(IncidentTransition.Close, "incidentListScreen_optionsClose_button"));
                    break;
                case IncidentStatus.Closed:
                    possibleStatus.Add(AppResources.IncidentTransitionReopen, AutomationIdContainer<IncidentTransition>.Create(IncidentTransition.Reopen, "incidentListScreen_optionsReopen_button"));
                    break;
            }

            if (account.HasPermission(Permission.ArchiveIncidents))
            {
                possibleStatus.Add(AppResources.IncidentTransitionArchive, AutomationIdContainer<IncidentTransition>.Create(IncidentTransition.Archive, "incidentListScreen_optionsArchive_button"));
            }

            return possibleStatus;
        }

        /// <summary>
        /// Returns Unknown when the user has no options, dismisses the sheet, or declines the
        /// archive confirmation; otherwise it applies the chosen transition and returns it.
        /// </summary>
        public static async Task<IncidentTransition> ChangeIncidentStateToUserSelectedState(this Incident incident, AccountModel accountModel, IDialogService dialogService, IApiService apiService, IDataManager dataManager)
        {
            if (accountModel == null)
            {
                throw new ArgumentNullException(nameof(accountModel));
            }

            var possibleStatus = incident.GetPossibleIncidentStatusTransitions(accountModel);
            if (possibleStatus == null || possibleStatus.Count == 0)
            {
                return IncidentTransition.Unknown;
            }

            var status = await dialogService.ShowActionSheet(possibleStatus);
            // A null result from the sheet is treated as a cancellation.
            if (status == null)
            {
                return IncidentTransition.Unknown;
            }

            // Archiving needs a second yes, and because && short-circuits, the confirmation dialog
            // is shown only for Archive.
            if (status.Element == IncidentTransition.Archive && !await dialogService.ShowTwoButtonDialog(AppResources.ArchiveIncidentConfirmationMessage, AppResources.ArchiveIncidentConfirmationTitle))
            {
                return IncidentTransition.Unknown;
            }

            // Exceptions from the API or the data manager are not caught here and reach the
            // caller.
            await incident.ChangeIncidentStatus(accountModel.Id, status.Element, apiService, dataManager);

            return status.Element;
        }
    }
}
