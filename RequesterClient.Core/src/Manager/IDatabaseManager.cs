using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    /// <summary>
    /// Opens the SQLite database and migrates its schema when needed.
    /// </summary>
    public interface IDatabaseManager
    {
        /// <summary>
        /// Lowest schema version this code accepts.
        /// </summary>
        int MinimumDatabaseVersion { get; }

        /// <summary>
        /// Opens and updates the SqLiteAsync database connection if the schema version has been updated
        /// </summary>
        Task<bool> UpdateIfRequired();

        /// <summary>
        /// Checks if the database update from the installed version to the version in the code is needed.
        /// </summary>
        Task<bool> CheckIfUpdateRequired();
    }
}
