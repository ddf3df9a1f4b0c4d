/*
 * Builds the avatar row for an incident's participants. The signed-in user is filtered out by
 * comparing each profile id with the account manager's cached user id. An empty result falls back
 * to a single away-status placeholder avatar. Phones show up to three avatars and other devices
 * six, and when there are more participants one slot goes to a "more" placeholder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight.Ioc;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    public class IncidentParticipantsAvatarConverter : GenericValueConverter<ReadOnlyCollection<ProfileModel>, IEnumerable<AvatarModel>>
    {
        /// <summary>
        /// Both managers are resolved lazily from SimpleIoc and exposed as internal settable
        /// properties, so they can be replaced before the first conversion.
        /// </summary>
        internal Lazy<IAccountManager> AccountManager { get; set; } = new Lazy<IAccountManager>(() => SimpleIoc.Default.GetInstance<IAccountManager>());
        internal Lazy<IDeviceManager> DeviceManager { get; set; } = new Lazy<IDeviceManager>(() => SimpleIoc.Default.GetInstance<IDeviceManager>());

        static readonly AvatarModel[] Placeholder = { new AvatarModel(global::TeleService.Shared.Types.UserStatus.user_away, ImageResources.ProfilePageUserImagePlaceholder) };

        public override IEnumerable<AvatarModel> Convert(ReadOnlyCollection<ProfileModel> value, object parameter, CultureInfo culture)
        {
            if (value == null || !value.Any())
            {
                return Placeholder;
            }

            // ToArray evaluates the filter once, so the Any, Length and later enumeration all work
            // on the same snapshot.
            var models = value.Where(p => p.Id != AccountManager.Value.CachedUserId).ToArray();
            if (!models.Any())
            {
                return Placeholder;
            }

            var avatarCount = DeviceManager.Value.IsPhone ? 3 : 6;

            // Example: on a phone with five other participants, 5 > 3, so the two profiles first
            // by thumbnail URL are taken and the "more" icon is appended, giving three avatars.
            // With exactly three participants, all three are shown.
            if (models.Length > avatarCount)
            {
                // Union also drops any duplicate elements according to AvatarModel's equality.
                return models.OrderBy(p => p.ProfileImageThumbnailUrl)
                             .Take(avatarCount - 1)
                             .Select(p => new AvatarModel(p.UserStatus, p.ProfileImageThumbnailUrl))
                             .Union(new[] { new AvatarModel(global::TeleService.Shared.Types.UserStatus.user_away, ImageResources.IconAvatarsMorePlaceholder) });
            }
            else
            {
                // Select returns a deferred query, so new AvatarModel objects are created each
                // time the result is enumerated.
                return models.Select(p => new AvatarModel(p.UserStatus, p.ProfileImageThumbnailUrl));
            }
        }
    }
}
