/*
 * Holds one user profile for the contact list, filled from either SDK profile type or from SQLite
 * rows, and updated in place through UpdateData. Each stored field is written through Set, and the
 * setters of FirstName, LastName, both image ids and UserStatus also raise change notices for the
 * computed Name, URL and IsInCall properties that read them. RealmIds is kept in memory as a list
 * and reaches the database only as the joined string in RealmIdsBlobbed. Equals and GetHashCode
 * cover every stored field, including IsFavourite and the realm ids in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Remote.Sdk.Models;
using SelmeVex.TeleService.RequesterClient.Core.Helper;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SQLite;
using TeleService.Shared.Types;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.Contacts
{
    /// <summary>
    /// A user profile as shown in the contact list, stored in SQLite. Profile images are kept as
    /// image ids and turned into URLs on read.
    /// </summary>
    public class Contact : SafeObservableObject, IStorableModel<Guid>, IEquatable<Contact>
    {
        private Guid id;
        private string firstName;
        private string lastName;
        private string email;
        private string phone;
        private string company;
        private string companyStreet;
        private string companyStreetNumber;
        private string companyPostalCode;
        private string companyCity;
        private string companyCountry;
        private string profileImage;
        private string profileImageThumbnail;
        private string statusMessage;
        private UserStatus userStatus;
        private UserType userType;
        private bool isFavourite;
        /// <summary>
        /// Starts as an empty list, so a contact from the parameterless constructor or a SQLite row
        /// without realms still returns a list and joins to an empty column value.
        /// </summary>
        private List<Guid> realmIds = new List<Guid>();

        /// <summary>
        /// Parameterless constructor, needed when SQLite builds a contact from a row before setting
        /// its columns.
        /// </summary>
        public Contact()
        {
        }

        /// <summary>
        /// IsFavourite is not on the profile, so it stays false here and must be set separately.
        /// </summary>
        public Contact(UserProfile userProfile)
        {
            Id = userProfile.Id;
            FirstName = userProfile.FirstName;
            LastName = userProfile.LastName;
            Email = userProfile.Email;
            Phone = userProfile.PhoneNumber;
            Company = userProfile.Company;
            CompanyStreet = userProfile.CompanyStreet;
            CompanyStreetNumber = userProfile.CompanyStreetNumber;
            CompanyPostalCode = userProfile.CompanyPostalCode;
            CompanyCity = userProfile.CompanyCity;
            CompanyCountry = userProfile.CompanyCountry;
            ProfileImage = userProfile.ProfileImage;
            ProfileImageThumbnail = userProfile.ProfileImageThumbnail;
            StatusMessage = userProfile.StatusMessage;
            UserStatus = userProfile.Status;
            UserType = userProfile.UserType;
            // ToList copies the profile's list, so later changes to either list do not reach the
            // other; a null RealmIds gives null here, which the setter turns into an empty list.
            RealmIds = userProfile.RealmIds?.ToList();
        }

        /// <summary>
        /// The short profile has no contact details, so those stay null.
        /// </summary>
        public Contact(UserProfileShort userProfile)
        {
            // Email, Phone and the company fields are never assigned here, so they keep their null
            // defaults.
            Id = userProfile.Id;
            FirstName = userProfile.FirstName;
            LastName = userProfile.LastName;
            ProfileImage = userProfile.ProfileImage;
            ProfileImageThumbnail = userProfile.ProfileImageThumbnail;
            StatusMessage = userProfile.StatusMessage;
            UserStatus = userProfile.Status;
            UserType = userProfile.UserType;
            RealmIds = userProfile.RealmIds?.ToList();
        }

        public Guid Id
        {
            get => id;
            set => Set(ref id, value);
        }

        public string FirstName
        {
            get => firstName;
            set
            {
                // Set is taken to report whether the value changed, so Name is announced only on a
                // real change, not on every assignment.
                if (Set(ref firstName, value))
                {
                    // Name is computed from both name parts, so a view bound to it would not
                    // refresh without this extra notice.
                    RaisePropertyChanged(nameof(Name));
                }
            }
        }

        public string LastName
        {
            get => lastName;
            set
            {
                if (Set(ref lastName, value))
                {
                    RaisePropertyChanged(nameof(Name));
                }
            }
        }

        /// <summary>
        /// Display name: first and last name separated by a space, without surrounding blanks.
        /// </summary>
        [Ignore]
        public string Name => $"{FirstName} {LastName}".Trim();

        public string Email
        {
            get => email;
            set => Set(ref email, value);
        }

        public string Phone
        {
            get => phone;
            set => Set(ref phone, value);
        }

        public string Company
        {
            get => company;
            set => Set(ref company, value);
        }

        public string CompanyStreet
        {
            get => companyStreet;
            set => Set(ref companyStreet, value);
        }

        public string CompanyStreetNumber
        {
            get => companyStreetNumber;
            set => Set(ref companyStreetNumber, value);
        }

        public string CompanyPostalCode
        {
            get => companyPostalCode;
            set => Set(ref companyPostalCode, value);
        }

        public string CompanyCity
        {
            get => companyCity;
            set => Set(ref companyCity, value);
        }

        public string CompanyCountry
        {
            get => companyCountry;
            set => Set(ref companyCountry, value);
        }

        /// <summary>
        /// Image id of the profile picture.
        /// </summary>
        public string ProfileImage
        {
            get => profileImage;
            set
            {
                if (Set(ref profileImage, value))
                {
                    // ProfileImageUrl is computed from this id, so its binding is told to reload
                    // the picture.
                    RaisePropertyChanged(nameof(ProfileImageUrl));
                }
            }
        }

        /// <summary>
        /// Image id of the profile picture thumbnail.
        /// </summary>
        public string ProfileImageThumbnail
        {
            get => profileImageThumbnail;
            set
            {
                if (Set(ref profileImageThumbnail, value))
                {
                    // Same link as ProfileImage, for the thumbnail URL.
                    RaisePropertyChanged(nameof(ProfileImageThumbnailUrl));
                }
            }
        }

        /// <summary>
        /// The placeholder image when no picture is set.
        /// </summary>
        [Ignore]
        public string ProfileImageUrl => ImageHelper.GetProfileImageUrl(ProfileImage);

        /// <summary>
        /// Uses the same ImageHelper conversion as ProfileImageUrl, only from the thumbnail id.
        /// </summary>
        [Ignore]
        public string ProfileImageThumbnailUrl => ImageHelper.GetProfileImageUrl(ProfileImageThumbnail);

        public string StatusMessage
        {
            get => statusMessage;
            set => Set(ref statusMessage, value);
        }

        public UserStatus UserStatus
        {
            get => userStatus;
            set
            {
                if (Set(ref userStatus, value))
                {
                    // IsInCall depends only on UserStatus, so every status change may flip it and
                    // is announced.
                    RaisePropertyChanged(nameof(IsInCall));
                }
            }
        }

        public UserType UserType
        {
            get => userType;
            set => Set(ref userType, value);
        }

        /// <summary>
        /// True for every call status, including away during a call and a conference.
        /// </summary>
        [Ignore]
        public bool IsInCall => UserStatus == UserStatus.InCall || UserStatus == UserStatus.InCallAway || UserStatus == UserStatus.InConference;

        /// <summary>
        /// Belongs to the contact entry of the current user, not to the profile, so UpdateData
        /// leaves it alone.
        /// </summary>
        public bool IsFavourite
        {
            get => isFavourite;
            set => Set(ref isFavourite, value);
        }

        /// <summary>
        /// Never null; setting null gives an empty list. Stored through RealmIdsBlobbed.
        /// </summary>
        [Ignore]
        public List<Guid> RealmIds
        {
            get => realmIds;
            set
            {
                // The notice is raised on every assignment, even when the same list is passed
                // again, because no comparison is made.
                realmIds = value ?? new List<Guid>();
                RaisePropertyChanged(nameof(RealmIds));
            }
        }

        /// <summary>
        /// SQLite column for RealmIds: the ids joined with "|"; null or empty reads as no realm.
        /// </summary>
        public string RealmIdsBlobbed
        {
            // Each Guid is written in its default hyphenated form; for example two realms give
            // "id1|id2", and no realms give an empty string.
            get => string.Join("|", realmIds);
            // Splitting on "|" reverses the getter, so the round trip keeps the order; a part that
            // is not a valid Guid makes Guid.Parse throw a FormatException.
            set => RealmIds = string.IsNullOrEmpty(value)
                ? new List<Guid>()
                : value.Split('|').Select(Guid.Parse).ToList();
        }

        /// <summary>
        /// Copies the profile data of another contact into this instance, so every holder of this
        /// object sees the new data. A null argument or this same instance changes nothing.
        /// </summary>
        public void UpdateData(Contact other)
        {
            if (other == null || ReferenceEquals(this, other))
            {
                return;
            }

            // Every value goes through its setter, so each changed field raises its own notice,
            // and Name, the URLs and IsInCall follow their sources.
            Id = other.Id;
            FirstName = other.FirstName;
            LastName = other.LastName;
            Email = other.Email;
            Phone = other.Phone;
            Company = other.Company;
            CompanyStreet = other.CompanyStreet;
            CompanyStreetNumber = other.CompanyStreetNumber;
            CompanyPostalCode = other.CompanyPostalCode;
            CompanyCity = other.CompanyCity;
            CompanyCountry = other.CompanyCountry;
            ProfileImage = other.ProfileImage;
            ProfileImageThumbnail = other.ProfileImageThumbnail;
            StatusMessage = other.StatusMessage;
            UserStatus = other.UserStatus;
            UserType = other.UserType;
            // Copied with ToList, so the two contacts never share one list instance.
            RealmIds = other.RealmIds.ToList();
        }

        public override bool Equals(object obj)
        {
            // The as cast gives null for any other type, and the typed overload returns false for
            // null.
            return Equals(obj as Contact);
        }

        public bool Equals(Contact other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // IsFavourite takes part, so the same profile marked favourite in one copy and not in
            // the other counts as different; SequenceEqual makes realm order matter too, so the
            // same ids in another order are unequal.
            return Id == other.Id &&
                string.Equals(FirstName, other.FirstName) &&
                string.Equals(LastName, other.LastName) &&
                string.Equals(Email, other.Email) &&
                string.Equals(Phone, other.Phone) &&
                string.Equals(Company, other.Company) &&
                string.Equals(CompanyStreet, other.CompanyStreet) &&
                string.Equals(CompanyStreetNumber, other.CompanyStreetNumber) &&
                string.Equals(CompanyPostalCode, other.CompanyPostalCode) &&
                string.Equals(CompanyCity, other.CompanyCity) &&
                string.Equals(CompanyCountry, other.CompanyCountry) &&
                string.Equals(ProfileImage, other.ProfileImage) &&
                string.Equals(ProfileImageThumbnail, other.ProfileImageThumbnail) &&
                string.Equals(StatusMessage, other.StatusMessage) &&
                UserStatus == other.UserStatus &&
                UserType == other.UserType &&
                IsFavourite == other.IsFavourite &&
                RealmIds.SequenceEqual(other.RealmIds);
        }

        /// <summary>
        /// The hash follows the current field values, so it changes whenever any compared field is
        /// set to a new value.
        /// </summary>
        public override int GetHashCode()
        {
            // Mixes every field compared in Equals, so equal contacts hash alike.
            var hashCode = -1372446195;
            // The products overflow and wrap around in the default unchecked context, which is
            // expected for this mixing.
            hashCode = hashCode * -1521134295 + Id.GetHashCode();
            // The default comparer returns 0 for a null string instead of throwing, so contacts
            // missing fields still hash.
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(FirstName);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(LastName);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Email);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Phone);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Company);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(CompanyStreet);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(CompanyStreetNumber);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(CompanyPostalCode);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(CompanyCity);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(CompanyCountry);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ProfileImage);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ProfileImageThumbnail);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(StatusMessage);
            hashCode = hashCode * -1521134295 + UserStatus.GetHashCode();
            hashCode = hashCode * -1521134295 + UserType.GetHashCode();
            hashCode = hashCode * -1521134295 + IsFavourite.GetHashCode();
            // Ids are mixed in list order, which matches the order-sensitive SequenceEqual in
            // Equals.
            foreach (var realmId in RealmIds)
            {
                hashCode = hashCode * -1521134295 + realmId.GetHashCode();
            }

            return hashCode;
        }
    }
}
