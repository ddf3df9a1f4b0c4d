/*
 * Holds an account name, password and tenant id, and converts them to and from text. Deserialize
 * reads JSON first; if the text is not valid JSON, it falls back to an older "key=value&key=value"
 * form and records in Migration which steps are still pending. MigrateCredentials then completes
 * those steps. It fetches a missing tenant id through the API service, asking the user to choose
 * when there are several, saves the result through the credentials manager and clears the marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;

using Newtonsoft.Json;

using Remote.Sdk.Models;

using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;

namespace SelmeVex.TeleService.RequesterClient.Core.Security
{
    public class UserCredentials
    {
        public string AccountName { get; }

        public string Password { get; }

        public int TenantId { get; private set; }

        /// <summary>
        /// Set only by Deserialize's legacy path, and read by MigrateCredentials to decide what
        /// work remains.
        /// </summary>
        internal CredentialsMigrations Migration { get; private set; }

        public UserCredentials(string accountName, string password, int tenantId)
        {
            // Lowercased so that "Alice" and "alice" store the same value; a null name stays null.
            AccountName = accountName?.ToLower();
            Password = password;
            TenantId = tenantId;
        }

        public static string Serialize(UserCredentials credentials)
        {
            return JsonConvert.SerializeObject(credentials);
        }

        public static UserCredentials Deserialize(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<UserCredentials>(data);
            }
            catch (JsonReaderException)
            {
                // Format is deprecated
                Dictionary<string, string> tokens;
                string account;
                string password;
                try
                {
                    // Pairs that do not split into exactly two parts are dropped, so "a=b=c" is
                    // ignored. A repeated key makes ToDictionary throw, which the catch below
                    // turns into null.
                    tokens = data.Split('&').Select(element => element.Split('=')).Where(token => token.Length == 2)
                        .ToDictionary(token => token[0], token => token[1]);

                    tokens.TryGetValue("username", out account);
                    tokens.TryGetValue("password", out password);

                    if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(password))
                    {
                        return null;
                    }
                }
                catch (Exception)
                {
                    return null;
                }

                UserCredentials credentials;

                string tenantInput;
                // A numeric tenantid means only a re-save in JSON form is needed; without one, the
                // tenant is 0 until MigrateCredentials looks it up.
                if (tokens.TryGetValue("tenantid", out tenantInput) && int.TryParse(tenantInput, out var tenantId))
                {
                    credentials = new UserCredentials(account, password, tenantId) { Migration = CredentialsMigrations.PreJson };

                }
                else
                {
                    credentials = new UserCredentials(account, password, 0)
                    { Migration = CredentialsMigrations.MissingTenantId };
                }

                return credentials;
            }
        }

        public async System.Threading.Tasks.Task MigrateCredentials(ICredentialsManager credentialsManager,
            IDialogService dialogService,
            IApiService apiService)
        {
            switch (Migration)
            {
                case CredentialsMigrations.MissingTenantId:
                    // Old format without tenant id, try to fetch it
                    var tenants = (await apiService.GetAccountTenantsInfo(AccountName, Password)).TenantInfos;

                    if (!tenants.Any())
                    {
                        await dialogService.ShowError(AppResources.InvalidCredentialsError);
                        return;
                    }

                    var tenantDict = tenants.ToDictionary(t => t.TenantName);
                    // With one tenant it is taken without asking; otherwise the user picks one
                    // from a sheet keyed by tenant name.
                    var tenant = tenants.Count == 1
                        ? tenants.FirstOrDefault()
                        : await dialogService.ShowActionSheet(tenantDict);

                    // If the user aborts the selection for some reason, ask them again
                    if (tenant == null)
                    {
                        await MigrateCredentials(credentialsManager, dialogService, apiService);
                        return;
                    }

                    TenantId = tenant.TenantId;
                    // Moving to PreJson and recursing reuses that branch to save the credentials
                    // with the new tenant id and then clear the marker.
                    Migration = CredentialsMigrations.PreJson;
                    await MigrateCredentials(credentialsManager, dialogService, apiService);
                    return;
                case CredentialsMigrations.PreJson:
                    credentialsManager.SaveCredentials(this);
                    break;
            }

            // Reached after a save or when nothing was pending; the error path above returns
            // before this, so the marker is kept for a later attempt.
            Migration = CredentialsMigrations.None;
        }

        public SecureString GetSecurePassword()
        {
            if (Password == null)
            {
                return null;
            }

            var securePass = new SecureString();

            foreach (var character in Password.ToCharArray()) securePass.AppendChar(character);
            // Characters are copied one by one and then locked so callers cannot append more.
            securePass.MakeReadOnly();
            return securePass;
        }
    }
}
