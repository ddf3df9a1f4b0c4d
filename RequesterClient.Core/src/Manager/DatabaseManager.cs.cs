/*
 * Resets the local database when its stored version falls below a fixed minimum: it reads the
 * version from the repository, and if the version is too old it drops the database and stores the
 * minimum as the new version. Any exception during the update is logged and reported as false
 * rather than thrown.
 */
using System;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Repository;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager {
    public class DatabaseManager : IDatabaseManager {

        private readonly IRepository repository;
        private readonly ILogger logger;

        /// <summary>
        /// A stored version of 16 or lower triggers a reset, while 17 or higher leaves the database
        /// untouched.
        /// </summary>
        public int MinimumDatabaseVersion => 17;

        public DatabaseManager(IRepository repository, ILogger logger) {
            this.repository = repository;
            this.logger = logger.Tag(nameof(DatabaseManager));
        }

        public async Task<bool> UpdateIfRequired() {
            try {
                logger.Debug("Starting DB update.");

                var result = await CheckIfUpdateRequired();

                if (!result) {
                    logger.Debug("Database update not required.");
                    return false;
                }

                // The version is written only after the drop finishes; an exception from either
                // call goes to the catch and yields false.
                await repository.DropDatabaseAsync();

                await repository.SetDbVersion(MinimumDatabaseVersion);

                logger.Debug($"Database updated to version: {MinimumDatabaseVersion}.");

                return true;
            } catch(Exception ex) {
                logger.Error("Failed to update database", ex);
                return false;
            }
        }

        public async Task<bool> CheckIfUpdateRequired() {

            var current = await repository.GetDbVersion();

            logger.Debug($"Checking DB version. Current version is {current}.");

            // For example, a stored 16 gives true and a stored 17 gives false.
            return current < MinimumDatabaseVersion;
        }
    }
}
