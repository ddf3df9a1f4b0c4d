using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Model;
using SelmeVex.TeleService.RequesterClient.Core.Model.Contacts;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Model.Realm;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using SQLite;

namespace SelmeVex.TeleService.RequesterClient.Core.Repository.SQLite
{
    /// <inheritdoc />
    public class SqlRepository : IRepository
    {
        private readonly ILogger logger;

        /// <summary>
        /// Shared by every method, so all table access in this class goes through this one
        /// connection.
        /// </summary>
        private readonly SQLiteAsyncConnection asyncConnection;

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlRepository"/> class.
        /// </summary>
        /// <param name="fileAccess"></param>
        /// <param name="logger"></param>
        public SqlRepository(IFileAccess fileAccess, ILogger logger)
        {
            // Log entries from this repository carry the "SQL" tag.
            this.logger = logger.Tag("SQL");

            // SQLite creates a missing database file but not a missing folder, so the folder is
            // made before the connection opens.
            if (!Directory.Exists(fileAccess.DatabaseFolder))
            {
                Directory.CreateDirectory(fileAccess.DatabaseFolder);
            }

            // The file name is fixed, so every instance built with the same folder opens the same
            // database.
            this.DatabasePath = Path.Combine(fileAccess.DatabaseFolder, "TeleService.db3");
            // Callers on different threads use this instance at once. Without FullMutex the async
            // connection takes its own lock around each call, so that one call's transaction is
            // never interleaved with another's on the shared connection.
            this.asyncConnection = new SQLiteAsyncConnection(this.DatabasePath, SQLiteOpenFlags.Create | SQLiteOpenFlags.ReadWrite);
        }

        /// <inheritdoc />
        public async Task<int> GetDbVersion()
        {
            // user_version is an integer kept in the database header, and it reads as 0 in a new
            // file until SetDbVersion writes it.
            return await this.asyncConnection.ExecuteScalarAsync<int>("pragma user_version");
        }

        /// <inheritdoc />
        public async Task SetDbVersion(int version)
        {
            // The version is an int, so the formatted statement holds only digits after the equals
            // sign.
            await this.asyncConnection.ExecuteAsync($"pragma user_version = {version}");
        }

        /// <inheritdoc />
        public async Task DeleteAsync<TModel>(TModel model)
            where TModel : class, IStorableModel, new()
        {
            // When the model's table was never created, the method returns at once instead of
            // running a delete against a missing table.
            var exist = await this.TableExists<TModel>();
            if (!exist)
            {
                // can't delete anything on a non existent table
                return;
            }

            await this.asyncConnection.DeleteAsync(model);
        }

        /// <inheritdoc />
        public async Task DropTableAsync<TModel>()
            where TModel : class, IStorableModel, new()
        {
            // The result from the library is only logged, and no caller gets it.
            var result = await this.asyncConnection.DropTableAsync<TModel>();
            this.logger.Verbose($"Dropped table: {typeof(TModel).Name} with result {result}");
        }

        /// <inheritdoc />
        public async Task DeleteAllAsync<TModel>()
            where TModel : class, IStorableModel, new()
        {
            // can't delete anything on a non existent table
            var exist = await this.TableExists<TModel>();
            if (!exist)
            {
                return;
            }

            await this.asyncConnection.DeleteAllAsync<TModel>();
        }

        /// <summary>
        /// Each drop is awaited in turn, so the statements run one after another on the shared
        /// connection.
        /// </summary>
        public async Task DropUserDatabaseAsync()
        {
            await this.DropTableAsync<AccountModel>();
            await this.DropTableAsync<Contact>();
            await this.DropTableAsync<MessageModel>();
            await this.DropTableAsync<FileAccess.File>();
            await this.DropTableAsync<Model.Incident.Incident>();
            await this.DropTableAsync<ProfileModel>();
            await this.DropTableAsync<Model.Realm.Realm>();
            await this.DropTableAsync<FeatureConfig>();
        }

        /// <inheritdoc />
        public async Task DropDatabaseAsync()
        {
            await this.DropUserDatabaseAsync();
            // The certificate table is dropped only here and survives DropUserDatabaseAsync.
            await this.DropTableAsync<TrustedCertificate>();
        }

        /// <inheritdoc />
        public string DatabasePath { get; }

        /// <inheritdoc />
        public async Task EnsureTableCreatedAsync<TModel>()
            where TModel : class, IStorableModel, new()
        {
            // With these flags sqlite-net takes a property named Id as the primary key and indexes
            // properties whose names end in Id. Only a newly created table is logged.
            var result = await this.asyncConnection.CreateTableAsync<TModel>(CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex);

            if (result == CreateTableResult.Created)
            {
                this.logger.Verbose("Created table: " + typeof(TModel).Name);
            }
        }

        /// <inheritdoc />
        public async Task<TModel> GetDataAsync<TModel, TPk>(TPk pk)
            where TModel : class, IStorableModel<TPk>, new()
        {
            // A null key or a missing table yields null without a query, and FindAsync also
            // returns null when no row has that key.
            if (pk == null || !await this.TableExists<TModel>())
            {
                return null;
            }

            return await this.asyncConnection.FindAsync<TModel>(pk);
        }

        /// <inheritdoc />
        public async Task<TModel> GetDataAsync<TModel>(Expression<Func<TModel, bool>> predicate)
            where TModel : class, IStorableModel, new()
        {
            var tableExists = await this.TableExists<TModel>();
            if (!tableExists)
            {
                return null;
            }

            return await this.asyncConnection.FindAsync(predicate);
        }

        /// <inheritdoc />
        public async Task<IList<TModel>> GetAllDataAsync<TModel>(Expression<Func<TModel, bool>> predicate = null)
            where TModel : class, IStorableModel, new()
        {
            // This read creates the table, unlike the single-item reads, so a new type gives an
            // empty list instead of an error.
            await this.EnsureTableCreatedAsync<TModel>();
            return predicate != null ?
                await this.asyncConnection.Table<TModel>().Where(predicate).ToListAsync() :
                await this.asyncConnection.Table<TModel>().ToListAsync();
        }

        /// <inheritdoc />
        public async Task InsertOrUpdateAsync<TModel>(TModel model)
            where TModel : class, IStorableModel, new()
        {
            await this.EnsureTableCreatedAsync<TModel>();
            // The table is created before this check, so a null model still leaves the table in
            // place when the exception is thrown.
            if (model == null)
            {
                throw new Exception("Can not insert null model");
            }

            await this.asyncConnection.InsertOrReplaceAsync(model);
        }

        /// <inheritdoc />
        public async Task InsertOrUpdateAllAsync<TModel>(ICollection<TModel> items)
            where TModel : class, IStorableModel, new()
        {
            // A null collection returns without creating the table, while an empty collection
            // still creates it.
            if (items == null)
            {
                return;
            }

            await this.EnsureTableCreatedAsync<TModel>();
            // "OR REPLACE" overwrites rows that share a primary key, matching what
            // InsertOrUpdateAsync does for one item.
            await this.asyncConnection.InsertAllAsync(items, "OR REPLACE");
        }

        /// <inheritdoc />
        public async Task<List<TResult>> QueryAsync<TResult, TModel>(string sql, params object[] args)
            where TResult : new()
            where TModel : class, IStorableModel, new()
        {
            // TModel only picks which table to create. The SQL may read any table, and result
            // columns map onto TResult by name.
            await this.EnsureTableCreatedAsync<TModel>();
            return await this.asyncConnection.QueryAsync<TResult>(sql, args);
        }

        /// <inheritdoc />
        public async Task<TResult> ExecuteScalarAsync<TResult, TModel>(string sql, params object[] args)
            where TModel : class, IStorableModel, new()
        {
            await this.EnsureTableCreatedAsync<TModel>();
            return await this.asyncConnection.ExecuteScalarAsync<TResult>(sql, args);
        }

        private async Task<bool> TableExists<TModel>()
            where TModel : class, IStorableModel, new()
        {
            // The mapping supplies the stored table name, which can differ from the class name.
            var mapping = await this.asyncConnection.GetMappingAsync<TModel>();

            // The count is 1 when a table with that name exists and 0 otherwise.
            var tableExist = await this.asyncConnection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=?", mapping.TableName);
            return tableExist > 0;
        }
    }
}
