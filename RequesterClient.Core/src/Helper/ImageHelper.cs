/*
 * Builds the URL of a profile image on the business service, or falls back to a bundled
 * placeholder when the image id is null or empty.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;

namespace SelmeVex.TeleService.RequesterClient.Core.Helper
{
    public static class ImageHelper
    {
        public static string GetProfileImageUrl(string imageId)
        {
            if (!string.IsNullOrEmpty(imageId))
            {
                return $"{ApiConfigurationManager.BusinessServiceUrl}/api/0.1/files/profile/{imageId}";
            }

            return ImageResources.ProfilePageUserImagePlaceholder;
        }
    }
}
