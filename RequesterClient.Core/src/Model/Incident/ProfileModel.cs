using System;
using Remote.Sdk.Models;
using SelmeVex.TeleService.RequesterClient.Core.Helper;
using SQLite;
using TeleService.Shared.Types;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.Incident
{
    /// <summary>
    /// Short profile of an incident or call participant, stored in SQLite. Two profiles are equal
    /// when their ids are, so merged lists keep one entry per user.
    /// </summary>
    public class ProfileModel : IStorableModel<Guid>, IEquatable<ProfileModel>
    {
        public ProfileModel()
        {
        }

        public ProfileModel(UserProfileShort userProfile)
        {
            Id = userProfile.Id;
            FirstName = userProfile.FirstName;
            LastName = userProfile.LastName;
            ProfileImage = userProfile.ProfileImage;
            ProfileImageThumbnail = userProfile.ProfileImageThumbnail;
            UserStatus = userProfile.Status;
            UserType = userProfile.UserType;
        }

        public Guid Id { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        /// <summary>
        /// Display name: first and last name separated by a space, without surrounding blanks.
        /// </summary>
        [Ignore]
        public string Name => $"{FirstName} {LastName}".Trim();

        /// <summary>
        /// Image id of the profile picture.
        /// </summary>
        public string ProfileImage { get; set; }

        /// <summary>
        /// Image id of the profile picture thumbnail.
        /// </summary>
        public string ProfileImageThumbnail { get; set; }

        /// <summary>
        /// The placeholder image when no picture is set.
        /// </summary>
        [Ignore]
        public string ProfileImageUrl => ImageHelper.GetProfileImageUrl(ProfileImage);

        [Ignore]
        public string ProfileImageThumbnailUrl => ImageHelper.GetProfileImageUrl(ProfileImageThumbnail);

        public UserStatus UserStatus { get; set; }

        public UserType UserType { get; set; }

        public bool Equals(ProfileModel other)
        {
            return other != null && Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ProfileModel);
        }

        public override int GetHashCode()
        {
            // ReSharper disable once NonReadonlyMemberInGetHashCode
            return Id.GetHashCode();
        }
    }
}
