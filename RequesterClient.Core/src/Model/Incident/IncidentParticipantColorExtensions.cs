/*
 * Gives each incident participant a fixed position in a color palette: the creator first, then the
 * owner, then the remaining participants in sorted Guid order, with the position wrapped onto the
 * palette.
 */
using System;
using System.Linq;
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.Incident
{
    public static class IncidentParticipantColorExtensions
    {
        public static int GetParticipantColorIndex(this Incident incident, Guid participantId)
        {
            if (incident == null)
            {
                throw new ArgumentException("Incident cannot be null", nameof(incident));
            }

            if (participantId == incident.Creator)
            {
                return 0;
            }

            if (participantId == incident.Owner)
            {
                return 1;
            }

            // With no owner only the creator is left out, so ordinary participants start at 1;
            // with an owner they start at 2, e.g. participants sorted as A then B get 2 and 3.
            var excludedIds = incident.Owner == Guid.Empty ? new[] { incident.Creator } : new[] { incident.Owner, incident.Creator };
            var participantIndex = incident.ParticipantIds.Except(excludedIds).OrderBy(x => x).ToList().IndexOf(participantId);
            if (participantIndex == -1)
            {
                throw new ArgumentException("User not a participant of the given incident", nameof(participantId));
            }

            return excludedIds.Length + participantIndex;
        }

        public static string GetParticipantColor(this Incident incident, Guid participantId)
        {
            var index = incident.GetParticipantColorIndex(participantId);
            // The modulo wraps indexes past the end of the palette, so colors repeat; index 7 on a
            // five-entry palette would give entry 2.
            return ColorStrings.CallParticipantColors[index % ColorStrings.CallParticipantColors.Length];
        }
    }
}
