namespace SelmeVex.TeleService.RequesterClient.Core.Security
{
    /// <summary>
    /// Credentials migration the credentials manager tried to perform.
    /// </summary>
    public enum CredentialsMigrations
    {
        /// <summary>
        /// No migration was attempted.
        /// </summary>
        None,
        /// <summary>
        /// Stored credentials lacked a tenant id.
        /// </summary>
        MissingTenantId,
        /// <summary>
        /// Stored credentials predated the JSON format.
        /// </summary>
        PreJson,
    }
}
