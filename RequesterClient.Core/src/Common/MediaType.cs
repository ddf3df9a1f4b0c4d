namespace SelmeVex.TeleService.RequesterClient.Core.Common

{

    /// <summary>

    /// Defines the type of media.

    /// </summary>

    public enum MediaType

    {

        /// <summary>
        /// Undefined is the default value.
        /// </summary>
        Undefined,

        Image,

        Video,

        NoMedia,
        Movie

    }

}
