/*
 * Declares an asynchronous store for models implementing IStorableModel, where the TModel argument
 * of each method chooses the table and the new() constraint lets an implementation construct rows.
 * Callers can ensure a table exists, then read by key or predicate, upsert, delete, drop tables or
 * whole databases, run raw SQL, and keep an integer schema version.
 */
using SelmeVex.TeleService.RequesterClient.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Repository
{
    public interface IRepository
    {
        string DatabasePath { get; }

        Task EnsureTableCreatedAsync<TModel>() where TModel : class, IStorableModel, new();
        /// <summary>
        /// TPk must match the key type fixed by IStorableModel&lt;TPk&gt;, so the key is typed per
        /// model.
        /// </summary>
        Task<TModel> GetDataAsync<TModel, TPk>(TPk pk) where TModel : class, IStorableModel<TPk>, new();
        Task<TModel> GetDataAsync<TModel>(Expression<Func<TModel, bool>> predicate) where TModel : class, IStorableModel, new();
        Task<IList<TModel>> GetAllDataAsync<TModel>(Expression<Func<TModel, bool>> predicate = null) where TModel : class, IStorableModel, new();
        Task InsertOrUpdateAllAsync<TModel>(ICollection<TModel> items) where TModel : class, IStorableModel, new();
        Task InsertOrUpdateAsync<TModel>(TModel model) where TModel : class, IStorableModel, new();
        Task DeleteAsync<TModel>(TModel model) where TModel : class, IStorableModel, new();
        Task DropTableAsync<TModel>() where TModel : class, IStorableModel, new();
        Task DeleteAllAsync<TModel>() where TModel : class, IStorableModel, new();
        Task DropUserDatabaseAsync();
        Task DropDatabaseAsync();
        /// <summary>
        /// TResult needs only a parameterless constructor and need not be a stored model, while
        /// TModel still names the table type.
        /// </summary>
        Task<List<TResult>> QueryAsync<TResult, TModel>(string sql, params object[] args) where TResult : new() where TModel : class, IStorableModel, new();
        Task<TResult> ExecuteScalarAsync<TResult, TModel>(string sql, params object[] args) where TModel : class, IStorableModel, new();
        Task<int> GetDbVersion();
        Task SetDbVersion(int version);
    }
}
