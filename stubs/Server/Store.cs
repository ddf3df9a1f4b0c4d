// Server stand-in: the data of the local backend replacement, kept in memory with an optional JSON file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Remote.Sdk.Models;
using TeleService.Shared.Types;

namespace TeleService.Server
{
    public class TenantRecord
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public List<RealmRecord> Realms { get; set; } = new List<RealmRecord>();
        /// <summary>Sent as is by tenants/configuration (tenantId and tenantName are filled in).</summary>
        public TenantConfigurationViewModel Configuration { get; set; } = new TenantConfigurationViewModel();
    }

    public class RealmRecord
    {
        public Guid Id { get; set; }
        public string Brand { get; set; }
        public string Region { get; set; }
        /// <summary>App ids whose registration page lists this realm (realms/{appId}).</summary>
        public List<string> AppIds { get; set; } = new List<string>();
    }

    public class MembershipRecord
    {
        public int TenantId { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public UserType UserType { get; set; } = UserType.Technician;
        public int UserRoleId { get; set; }
        public string Permissions { get; set; }
        public List<Guid> RealmIds { get; set; } = new List<Guid>();
    }

    /// <summary>One identity account and its user profile; the same user id in every tenant it belongs to.</summary>
    public class UserRecord
    {
        public Guid Id { get; set; }
        public Guid AccountId { get; set; }
        public string Email { get; set; }
        /// <summary>Only read from a seed file; hashed into PasswordHash at load.</summary>
        public string Password { get; set; }
        public string PasswordHash { get; set; }
        public bool LockedOut { get; set; }
        public bool PasswordResetRequired { get; set; }
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string Company { get; set; } = string.Empty;
        public string CompanyStreet { get; set; }
        public string CompanyStreetNumber { get; set; }
        public string CompanyPostalCode { get; set; }
        public string CompanyCity { get; set; }
        public string CompanyCountry { get; set; }
        public string PhoneNumber { get; set; } = string.Empty;
        public string ProfileImage { get; set; }
        public string ProfileImageThumbnail { get; set; }
        public string StatusMessage { get; set; }
        public List<MembershipRecord> Tenants { get; set; } = new List<MembershipRecord>();

        public string DisplayName => $"{FirstName} {LastName}".Trim();
        public MembershipRecord In(int tenantId) => Tenants.FirstOrDefault(t => t.TenantId == tenantId);
    }

    public class ContactRecord
    {
        public int TenantId { get; set; }
        public Guid OwnerUserId { get; set; }
        public Guid ContactUserId { get; set; }
        public bool IsFavorite { get; set; }
    }

    public class IncidentRecord
    {
        public long Id { get; set; }
        public int TenantId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public Guid? RealmId { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public IncidentStatus Status { get; set; }
        public Guid Creator { get; set; }
        public Guid? Owner { get; set; }
        public DateTime LastUpdated { get; set; }
        public List<Participant> Participants { get; set; } = new List<Participant>();
    }

    public class MessageRecord
    {
        public long Id { get; set; }
        public long IncidentId { get; set; }
        public Guid Author { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public MessageType Type { get; set; }
        public string Content { get; set; }
        public DateTime Created { get; set; }
    }

    public class FileRecord
    {
        public Guid Id { get; set; }
        public int TenantId { get; set; }
        public Guid Uploader { get; set; }
        public string FileName { get; set; }
        public string MimeType { get; set; }
        public long Size { get; set; }
        public Guid? ThumbnailId { get; set; }
        public DateTime Created { get; set; }
        public bool IsProfileImage { get; set; }
        public bool Deleted { get; set; }
    }

    public class DeviceRecord
    {
        public string RegistrationId { get; set; }
        public int TenantId { get; set; }
        public Guid UserId { get; set; }
        public DeviceRegistrationModel Device { get; set; }
    }

    /// <summary>Everything that a seed file holds and the data file persists.</summary>
    public class StoreData
    {
        public string MinAppVersion { get; set; } = "1.0.0";
        public List<TenantRecord> Tenants { get; set; } = new List<TenantRecord>();
        public List<UserRecord> Users { get; set; } = new List<UserRecord>();
        public List<ContactRecord> Contacts { get; set; } = new List<ContactRecord>();
        public List<IncidentRecord> Incidents { get; set; } = new List<IncidentRecord>();
        public List<MessageRecord> Messages { get; set; } = new List<MessageRecord>();
        public List<FileRecord> Files { get; set; } = new List<FileRecord>();
        public List<DeviceRecord> Devices { get; set; } = new List<DeviceRecord>();
    }

    /// <summary>
    /// The one store. Callers lock on it around reads and changes (requests are few), and call
    /// Save after a change.
    /// </summary>
    public class Store
    {
        /// <summary>Full access: the client ignores characters it does not know.</summary>
        public const string AllPermissions = "abcdefghijklmnopqrstuvwxyz0123456789";

        public StoreData Data { get; private set; } = new StoreData();
        public string FilesFolder { get; }
        private readonly string dataFile;

        public Store(string dataFile, string seedFile, string filesFolder)
        {
            this.dataFile = dataFile;
            FilesFolder = filesFolder;
            Directory.CreateDirectory(FilesFolder);

            // A data file from an earlier run wins over the seed.
            if (!string.IsNullOrEmpty(dataFile) && File.Exists(dataFile))
            {
                Data = JsonConvert.DeserializeObject<StoreData>(File.ReadAllText(dataFile));
            }
            else if (!string.IsNullOrEmpty(seedFile))
            {
                Data = JsonConvert.DeserializeObject<StoreData>(File.ReadAllText(seedFile));
            }

            foreach (var user in Data.Users)
            {
                if (user.Id == Guid.Empty) user.Id = Guid.NewGuid();
                if (user.AccountId == Guid.Empty) user.AccountId = Guid.NewGuid();
                user.Email = user.Email?.ToLowerInvariant();
                if (user.Password != null)
                {
                    user.PasswordHash = HashPassword(user.Password);
                    user.Password = null;
                }

                foreach (var membership in user.Tenants)
                {
                    membership.Permissions ??= AllPermissions;
                }
            }

            foreach (var message in Data.Messages.Where(m => m.Created == default))
            {
                message.Created = DateTime.UtcNow;
            }

            foreach (var incident in Data.Incidents.Where(i => i.LastUpdated == default))
            {
                incident.LastUpdated = DateTime.UtcNow;
            }

            Save();
        }

        public void Save()
        {
            if (string.IsNullOrEmpty(dataFile))
            {
                return;
            }

            var temp = dataFile + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(Data, Formatting.Indented,
                new JsonSerializerSettings { ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver() }));
            File.Move(temp, dataFile, true);
        }

        public long NextIncidentId() => Data.Incidents.Select(i => i.Id).DefaultIfEmpty(0).Max() + 1;

        public long NextMessageId() => Data.Messages.Select(m => m.Id).DefaultIfEmpty(0).Max() + 1;

        public UserRecord UserByEmail(string email) =>
            Data.Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));

        public UserRecord User(Guid id) => Data.Users.FirstOrDefault(u => u.Id == id);

        public TenantRecord Tenant(int id) => Data.Tenants.FirstOrDefault(t => t.Id == id);

        public string FilePath(Guid id) => Path.Combine(FilesFolder, id.ToString("N"));

        public static string HashPassword(string password)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100000, HashAlgorithmName.SHA256, 32);
            return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
        }

        public static bool VerifyPassword(string password, string stored)
        {
            if (string.IsNullOrEmpty(stored) || password == null)
            {
                return false;
            }

            var parts = stored.Split(':');
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[0]), 100000, HashAlgorithmName.SHA256, 32);
            return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(parts[1]));
        }
    }
}
