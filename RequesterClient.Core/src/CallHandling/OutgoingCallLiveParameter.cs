/*
 * Observable name and image list that raise change notifications through Set. While Images is
 * unset or set to null, its getter returns a new one-element array holding the profile placeholder
 * image.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;

using SelmeVex.TeleService.RequesterClient.Core.Utils;



namespace SelmeVex.TeleService.RequesterClient.Core.CallHandling

{

    public class OutgoingCallLiveParameter : SafeObservableObject

    {

        private string name;



        public string Name

        {

            get => name;

            set => Set(ref name, value, nameof(Name));

        }



        private string[] images;



        public string[] Images

        {

            get => images ?? new[] {ImageResources.ProfilePageUserImagePlaceholder};

            set => Set(ref images, value, nameof(Images));

        }

    }

}
