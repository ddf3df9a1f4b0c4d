/*
 * Enumerates file viewer modes; Edit is an alias with the same value as MediaEditPreview.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Common

{

    public enum FileViewerMode

    {

        DefaultLibrary,

        MediaPreview,

        MediaEditPreview,

        ProfilePicturePreview,

        ReadOnly,

        GalleryReadonlyMode,

        Edit = MediaEditPreview

    }

}
