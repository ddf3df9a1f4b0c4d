/*
 * Joins the Name of each profile with ", ", so names A and B give "A, B". Returns placeholderText,
 * null by default, when the sequence is null or empty.
 */
using System.Collections.Generic;
using System.Linq;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;

namespace SelmeVex.TeleService.RequesterClient.Core.Extensions
{
    public static class ProfileModelExtension
    {
        public static string GetProfileNamesAsString(
            this IEnumerable<ProfileModel> profileModels, string placeholderText = null)
        {
            // An array is used as is; any other sequence is enumerated once into an array.
            var listProfileModels = profileModels as ProfileModel[] ??
                profileModels?.ToArray();
            if (listProfileModels == null || !listProfileModels.Any())
            {
                return placeholderText;
            }

            return listProfileModels.Select(p => p.Name).Aggregate((x, y) => x + ", " + y);
        }
    }
}
