using System;
using System.Collections.Generic;
using SelmeVex.TeleService.RequesterClient.Core.Extensions;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using Remote.Sdk.Models;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.Incident
{
    /// <summary>
    /// A system line in the chat about a call: a user invited to, joining or leaving a call, or
    /// the summary of an ended call.
    /// </summary>
    public class StatusMessageViewModel : MessageViewModel
    {
        /// <summary>
        /// For invite, join and leave messages about the named user.
        /// </summary>
        public StatusMessageViewModel(MessageModel model, string userName)
            : base(model)
        {
            SystemMessageText = string.Format(GetUserStatusFormat(model.Type), userName);
        }

        /// <summary>
        /// For the summary of an ended call; an unknown caller or an empty participant list is
        /// shown as UnknownUser.
        /// </summary>
        public StatusMessageViewModel(MessageModel model, int durationInSeconds, ProfileModel caller, IList<ProfileModel> participants)
            : base(model)
        {
            var duration = TimeSpan.FromSeconds(durationInSeconds);
            var durationText = duration.ToString(duration.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss");

            SystemMessageText = string.Format(
                AppResources.ChatCallEndedSystemMessage,
                caller?.Name ?? AppResources.UnknownUser,
                participants.GetProfileNamesAsString(AppResources.UnknownUser),
                durationText);
        }

        public string SystemMessageText { get; }

        private static string GetUserStatusFormat(MessageType type)
        {
            switch (type)
            {
                case MessageType.UserInviteToCall:
                    return AppResources.ChatUserInvitedToCallSystemMessage;
                case MessageType.UserJoinedCall:
                    return AppResources.ChatUserJoinedCallSystemMessage;
                case MessageType.UserLeftCall:
                    return AppResources.ChatUserLeftCallSystemMessage;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, "Not a user call status message");
            }
        }
    }
}
