/*
 * Holds a user's status and profile image string for avatar display, both fixed when the object is
 * constructed.
 */
using Remote.Sdk.Models;
using TeleService.Shared.Types;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.Incident
{
    public class AvatarModel
    {
        public UserStatus UserStatus { get; }
        public string ProfileImage { get; }

        public AvatarModel(UserStatus userStatus, string profileImage)
        {
            UserStatus = userStatus;
            ProfileImage = profileImage;
        }
    }
}
