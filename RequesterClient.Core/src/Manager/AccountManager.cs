using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Remote.Sdk.Models;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using SelmeVex.TeleService.RequesterClient.Core.Repository;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using TeleService.Shared.Permissions;
using TeleService.Shared.Types;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    /// <summary>
    /// Keeps the signed-in user's account model in memory and in the AccountModel table, and
    /// sends the user's own changes to the server.
    /// </summary>
    public class AccountManager : IAccountManager
    {
        private readonly ILogger logger;
        private readonly IApiService apiService;
        private readonly IRepository repository;

        private AccountModel accountModel;

        public event EventHandler<AccountModel> AccountModelUpdated;

        public Guid CachedUserId { get; private set; }

        public UserType UserType { get; private set; }

        public AccountManager(ILogger logger, IApiService apiService, IRepository repository)
        {
            this.logger = logger.Tag(nameof(AccountManager));
            this.apiService = apiService;
            this.repository = repository;
        }

        public async Task<Guid> GetUserId()
        {
            return (await GetCachedAccountModel())?.Id ?? Guid.Empty;
        }

        /// <summary>
        /// Reads the database only while no model is held in memory; every caller then shares the
        /// one instance.
        /// </summary>
        public async Task<AccountModel> GetCachedAccountModel()
        {
            if (accountModel != null)
            {
                return accountModel;
            }

            AccountModel storedModel = null;
            try
            {
                storedModel = (await repository.GetAllDataAsync<AccountModel>()).FirstOrDefault();
            }
            catch (Exception e)
            {
                logger.Error("Failed to load the cached account model", e);
            }

            // Another caller may have set the model while the database was read.
            if (accountModel == null)
            {
                SetAccountModel(storedModel ?? new AccountModel());
            }

            return accountModel;
        }

        public async Task ResetAccountModel()
        {
            accountModel = null;
            CachedUserId = Guid.Empty;
            UserType = UserType.None;

            await repository.DeleteAllAsync<AccountModel>();
        }

        public async Task<AccountModel> RequestAccountData(CancellationToken cancellationToken = default)
        {
            var profile = await apiService.GetProfile(cancellationToken);
            return await UpdateFromProfile(profile);
        }

        /// <summary>
        /// Takes user type and permissions from the token's user info. When the held model belongs
        /// to another user or to none, that user's profile replaces it.
        /// </summary>
        public async Task UpdateUserData()
        {
            var userInfo = await apiService.GetUserInfo(CancellationToken.None);

            var model = await GetCachedAccountModel();
            if (model.Id != userInfo.UserId)
            {
                model = new AccountModel(await apiService.GetProfile(CancellationToken.None));
            }

            model.Permissions = userInfo.Permissions;
            model.UserType = userInfo.UserType;

            await StoreAccountModel(model);
        }

        /// <summary>
        /// Sends the status message held by the cached model, which the profile page edits.
        /// </summary>
        public async Task UpdateStatusMessage(CancellationToken cancellationToken = default)
        {
            var model = await GetCachedAccountModel();

            await apiService.UpdateStatusMessage(model.StatusMessage, cancellationToken);

            await StoreAccountModel(model);
        }

        /// <summary>
        /// Patches the fields the account data page edits, then reloads the profile so the cache
        /// holds what the server stored.
        /// </summary>
        public async Task UpdateAccountData(AccountModel transferModel, CancellationToken cancellationToken = default)
        {
            var patchParams = AccountDataPatchParams.AccountToUserProfileViewModelMapper(
                () => transferModel.FirstName,
                () => transferModel.LastName,
                () => transferModel.Company,
                () => transferModel.CompanyStreet,
                () => transferModel.CompanyStreetNumber,
                () => transferModel.CompanyPostalCode,
                () => transferModel.CompanyCity,
                () => transferModel.CompanyCountry,
                () => transferModel.Phone);

            await apiService.UpdateUser(transferModel.Id, patchParams, cancellationToken);

            await RequestAccountData(cancellationToken);
        }

        public async Task UpdateProfileImage(string profileImagePath, CancellationToken cancellationToken = default)
        {
            var profile = await apiService.UploadProfileImageAsync(profileImagePath, null, cancellationToken);
            await UpdateFromProfile(profile);
        }

        public async Task UpdateStatus(UserStatus status)
        {
            var model = await GetCachedAccountModel();
            model.UserStatus = status;

            await StoreAccountModel(model);
        }

        public bool HasPermission(Permission permission)
        {
            return accountModel != null && accountModel.HasPermission(permission);
        }

        /// <summary>
        /// A profile carries no permissions, so those of the held model are kept for the same user.
        /// </summary>
        private async Task<AccountModel> UpdateFromProfile(UserProfile profile)
        {
            var model = new AccountModel(profile);

            var currentModel = await GetCachedAccountModel();
            if (currentModel.Id == model.Id)
            {
                model.Permissions = currentModel.Permissions;
            }

            await StoreAccountModel(model);
            return model;
        }

        /// <summary>
        /// The table holds only the current user's row.
        /// </summary>
        private async Task StoreAccountModel(AccountModel model)
        {
            SetAccountModel(model);

            await repository.DeleteAllAsync<AccountModel>();
            await repository.InsertOrUpdateAsync(model);

            AccountModelUpdated?.Invoke(this, model);
        }

        private void SetAccountModel(AccountModel model)
        {
            accountModel = model;
            CachedUserId = model.Id;
            UserType = model.UserType;
        }
    }
}
