using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Security
{
    /// <summary>
    /// Credentials manager interface
    /// </summary>
    public interface ICredentialsManager
    {
        /// <summary>
        /// Saves the credentials.
        /// </summary>
        /// <param name="account">Account.</param>
        void SaveCredentials(UserCredentials account);

        /// <summary>
        /// Deletes the credentials.
        /// </summary>
        /// <param name="accountName">Account name.</param>
        void DeleteCredentials(string accountName);

        /// <summary>
        /// Gets the stored credentials.
        /// </summary>
        /// <returns>The credentials.</returns>
        UserCredentials GetCredentials();

        /// <summary>
        /// Attempts to load and migrate user credentials.
        /// If it can't load credentials returns null.
        /// If user credentials are present in older (incompatible) format migrates credentials into a newer format.
        /// </summary>
        /// <returns>The credentials and migrate.</returns>
        Task<UserCredentials> GetCredentialsAndMigrate();

        /// <summary>
        /// Gets the stored proxy credentials.
        /// </summary>
        /// <returns>Proxy credentials.</returns>
        UserCredentials GetProxyCredentials();

        /// <summary>
        /// Requests the proxy credentials from the root view controller.
        /// </summary>
        /// <returns>The proxy credentials.</returns>
        Task<UserCredentials> RequestProxyCredentials();

        /// <summary>
        /// Deletes the proxy credentials.
        /// </summary>
        void DeleteProxyCredentials();
    }
}
