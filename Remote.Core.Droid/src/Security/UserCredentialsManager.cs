/*
 * Stores user and proxy credentials as secret-key entries in a password-protected Java KeyStore
 * kept in an app-private file. The constructor loads that file, or starts an empty in-memory store
 * when it is absent. Each save or delete then writes the whole store back to the file. Credentials
 * go in serialized as UTF-8 text inside SecretKey and come out by decoding GetEncoded and
 * deserializing. Failures are logged and turn into null or false rather than exceptions.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Util;
using GalaSoft.MvvmLight.Ioc;
using Java.IO;
using Java.Security;
using Java.Security.Cert;
using Javax.Crypto;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Security;
using SelmeVex.TeleService.RequesterClient.Core.Service;

namespace Remote.Core.Droid.Security
{
    public class CredentialsManager : ICredentialsManager
    {
        /// <summary>
        /// Entries live under two fixed aliases, one for the main login and one for the proxy, and
        /// saving again replaces the entry.
        /// </summary>
        private const string CredentialsAlias = "SelmevexRemote";
        private const string ProxyCredentialsAlias = "SelmevexRemoteProxy";
        private const string FileName = "com.selmevex.remote.keystore";

        private readonly IDialogService dialogService;

        private readonly ILogger logger;
        /// <summary>
        /// The same password unlocks the store file and, through passwordProtection, each entry.
        /// </summary>
        private readonly char[] keyStorePassword = "KEYSTORE_PASSWORD_PLACEHOLDER".ToCharArray();
        private readonly KeyStore.PasswordProtection passwordProtection;
        /// <summary>
        /// If LoadKeyStore fails, this is null or an unloaded store, and later calls then throw
        /// inside their try blocks and only log.
        /// </summary>
        private KeyStore keyStore;

        public CredentialsManager(ILogger logger, IDialogService dialogService)
        {
            this.dialogService = dialogService;
            this.logger = logger.Tag(nameof(CredentialsManager));

            // Loading runs before passwordProtection exists, which works because Load needs only
            // the raw password array.
            LoadKeyStore();

            passwordProtection = new KeyStore.PasswordProtection(keyStorePassword);
        }

        public void DeleteCredentials(string accountName) => DeleteKeystoreEntry(CredentialsAlias);

        public UserCredentials GetCredentials() => GetCredentialsShared(CredentialsAlias);

        public UserCredentials GetProxyCredentials() => GetCredentialsShared(ProxyCredentialsAlias);

        public void SaveCredentials(UserCredentials account) => SetKeystoreEntry(CredentialsAlias, account);

        /// <summary>
        /// Prompts for a proxy username and password using the localized texts, then saves the
        /// answer under the proxy alias.
        /// </summary>
        public async Task<UserCredentials> RequestProxyCredentials()
        {
            var proxyCredentials = await dialogService.ShowLoginDialog(
                                                              AppResources.RequestProxyCredentialsTitle,
                                                              AppResources.RequestProxyCredentialsText,
                                                              AppResources.ProxyUsername,
                                                              AppResources.ProxyPassword);

            // A null result from the dialog returns null without touching the keystore.
            if (proxyCredentials == null)
            {
                return null;
            }

            // The credentials are returned only when the keystore entry was set, and a failure
            // gives null.
            if (SetKeystoreEntry(ProxyCredentialsAlias, proxyCredentials))
            {
                return proxyCredentials;
            }

            return null;
        }

        public void DeleteProxyCredentials() => DeleteKeystoreEntry(ProxyCredentialsAlias);

        public async Task<UserCredentials> GetCredentialsAndMigrate()
        {
            var credentials = GetCredentialsShared(CredentialsAlias);

            if (credentials == null)
            {
                return null;
            }

            try
            {
                // MigrateCredentials receives this manager plus services resolved from SimpleIoc,
                // and any exception it throws discards the credentials and returns null.
                await credentials.MigrateCredentials(
                    this,
                    SimpleIoc.Default.GetInstance<IDialogService>(),
                    SimpleIoc.Default.GetInstance<IApiService>());
                return credentials;
            }
            catch (Exception e)
            {
                logger.Error("Failed to find or migrate keystore entry.", e);
                return null;
            }
        }

        private UserCredentials GetCredentialsShared(string alias)
        {
            try
            {
                // An alias with no entry, or an entry of another type, makes the cast yield null
                // and the method return null.
                var entry = keyStore.GetEntry(alias, passwordProtection) as KeyStore.SecretKeyEntry;

                if (entry?.SecretKey == null)
                {
                    return null;
                }

                // This reverses SecretKey: the raw bytes are read as UTF-8 text and deserialized.
                return UserCredentials.Deserialize(Encoding.UTF8.GetString(entry.SecretKey.GetEncoded()));
            }
            catch (Exception ex)
            {
                logger.Error("Failed to find keystore entry.", ex);
                return null;
            }
        }

        private bool SetKeystoreEntry(string alias, UserCredentials account)
        {
            try
            {
                var secretKeyEntry = new KeyStore.SecretKeyEntry(new SecretKey(account));
                // SetEntry replaces any existing entry under the alias before the store is written
                // to disk.
                keyStore.SetEntry(alias, secretKeyEntry, passwordProtection);
                SaveKeyStore();

                return true;
            }
            catch (Exception ex)
            {
                logger.Error("Failed to save keystore entry.", ex);

                return false;
            }
        }

        private void DeleteKeystoreEntry(string alias)
        {
            try
            {
                keyStore.DeleteEntry(alias);
                SaveKeyStore();
            }
            catch (Exception e)
            {
                logger.Error("Failed to delete keystore entry.", e);
            }
        }

        private void SaveKeyStore()
        {
            try
            {
                // Private mode overwrites the file with the full store, readable only by this app.
                using (var fos = Application.Context.OpenFileOutput(FileName, FileCreationMode.Private))
                {
                    keyStore.Store(fos, keyStorePassword);
                    fos.Flush();
                    fos.Close();
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to save keystore file.", e);
            }
        }

        private void LoadKeyStore()
        {
            try
            {
                keyStore = KeyStore.GetInstance(KeyStore.DefaultType);
                var context = Application.Context;
                var file = context.GetFileStreamPath(FileName);

                // The file exists only after a first SaveKeyStore, because GetFileStreamPath just
                // builds the path.
                if (file != null && file.Exists())
                {
                    using (var fis = context.OpenFileInput(FileName))
                    {
                        keyStore.Load(fis, keyStorePassword);
                    }
                }
                else
                {
                    // The keystore is not persisted yet. But we can initialize it,
                    // just keeping it in memory.
                    keyStore.Load(null, keyStorePassword);
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to load keystore file.", e);
            }
        }
    }

    // we can also use instances of PrivateKeyEntry and TrustedCertificateEntry
    // for a simplicity, we use our own implementation for a secret key
    public class SecretKey : Java.Lang.Object, ISecretKey
    {
        /// <summary>
        /// Holds the UTF-8 bytes of the serialized credentials, which GetEncoded returns as they
        /// are.
        /// </summary>
        private readonly byte[] data;

        public SecretKey(UserCredentials credentials)
        {
            data = Encoding.UTF8.GetBytes(UserCredentials.Serialize(credentials));
        }

        /// <summary>
        /// RAW marks the bytes as unencoded key material rather than a key for a real cipher.
        /// </summary>
        public string Algorithm => "RAW";

        public string Format => "RAW";

        public byte[] GetEncoded() => data;
    }
}
