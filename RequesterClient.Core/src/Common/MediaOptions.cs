/*
 * Enumerates media source options, with Unknown as the zero default.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Common

{

    public enum MediaOptions

    {

        Unknown,

        Photo,

        Video,

        Local,

        Files,

        PhotoCamera,

        VideoCamera

    }

}
