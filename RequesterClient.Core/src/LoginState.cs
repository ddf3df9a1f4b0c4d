namespace SelmeVex.TeleService.RequesterClient.Core

{

    /// <summary>

    /// States the login state of a user <br />

    /// can be LOGGED_IN = User is logged in <br />

    /// LOGGING_IN = User is currently logging in <br />

    /// LOGGED_OUT = User is logged out <br />

    /// LOGGING_OUT = User is currently logging out <br />

    /// </summary>

    public enum LoginState

    {

        /// <summary>
        /// The member order sets the underlying values, with LoggedOut being 0. Reordering changes
        /// those values.
        /// </summary>
        LoggedOut,

        LoggingIn,

        LoggedIn,

        LoggingOut

    }

}
