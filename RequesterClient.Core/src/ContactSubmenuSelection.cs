namespace SelmeVex.TeleService.RequesterClient.Core

{

    public enum ContactSubmenuSelection

    {

        /// <summary>

        /// No selection or selection stays the same

        /// </summary>

        Unknown,

        /// <summary>
        /// Actions chosen from a contact's submenu.
        /// </summary>
        Remove,

        Favorite

    }

}
