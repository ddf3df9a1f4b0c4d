using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Model;
using SelmeVex.TeleService.RequesterClient.Core.Repository;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;

namespace SelmeVex.TeleService.RequesterClient.Core.Certificates
{
    /// <summary>
    /// Checks server certificates for every HTTP handler it creates. A certificate the system
    /// trusts passes as the system decides and is listed among the default certificates. Any
    /// other certificate passes only if the user pinned it through the trust prompt; those pins
    /// are kept in the TrustedCertificate table.
    /// </summary>
    public class CertificatePinManager : ICertificatePinManager
    {
        private readonly ILogger logger;
        private readonly IRepository repository;
        private readonly IFeatureConfigService featureConfigService;

        /// <summary>
        /// Guards the pin lists, the states and the open prompts, which the validation callback
        /// reads from many connections at once.
        /// </summary>
        private readonly object pinsLock = new object();
        private readonly List<TrustedCertificate> defaultPins = new List<TrustedCertificate>();
        private readonly Dictionary<string, CertificateState> certificateStates = new Dictionary<string, CertificateState>();

        /// <summary>
        /// One prompt per certificate; connections meeting the same certificate wait for its
        /// answer.
        /// </summary>
        private readonly Dictionary<string, Task<bool>> openPrompts = new Dictionary<string, Task<bool>>();
        private List<TrustedCertificate> customPins = new List<TrustedCertificate>();

        /// <summary>
        /// Keyed by certificate thumbprint; a copy taken when read.
        /// </summary>
        public IReadOnlyDictionary<string, CertificateState> CertificateStates
        {
            get
            {
                lock (pinsLock)
                {
                    return new Dictionary<string, CertificateState>(certificateStates);
                }
            }
        }

        public CertificatePinManager(ILogger logger, IRepository repository, IFeatureConfigService featureConfigService)
        {
            this.logger = logger.Tag(nameof(CertificatePinManager));
            this.repository = repository;
            this.featureConfigService = featureConfigService;
        }

        /// <summary>
        /// Loads the user's pins from the database. Certificates declined earlier are forgotten,
        /// so they are asked for again.
        /// </summary>
        public async Task InitializeCertificatePinning()
        {
            var storedPins = await repository.GetAllDataAsync<TrustedCertificate>();

            lock (pinsLock)
            {
                customPins = storedPins.ToList();
                certificateStates.Clear();
            }
        }

        public HttpMessageHandler CreateSecureHttpClientHandler()
        {
            return new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = ValidateServerCertificate
            };
        }

        /// <summary>
        /// Default certificates first, then the user's pins.
        /// </summary>
        public IReadOnlyList<TrustedCertificate> GetCertificatePins()
        {
            lock (pinsLock)
            {
                return defaultPins.Concat(customPins).ToList();
            }
        }

        public async Task ClearAllPins()
        {
            await repository.DeleteAllAsync<TrustedCertificate>();

            lock (pinsLock)
            {
                defaultPins.Clear();
                customPins.Clear();
                certificateStates.Clear();
            }
        }

        /// <summary>
        /// Removes the user's pins of this key; the next connection using it asks again. Default
        /// certificates are not pins of the user and are left alone.
        /// </summary>
        public async Task<bool> RemovePin(string publicKey)
        {
            List<TrustedCertificate> removedPins;

            lock (pinsLock)
            {
                removedPins = customPins.Where(pin => pin.PublicKey == publicKey).ToList();
                if (!removedPins.Any())
                {
                    return false;
                }

                customPins = customPins.Except(removedPins).ToList();
                foreach (var pin in removedPins)
                {
                    certificateStates.Remove(pin.Id);
                }
            }

            foreach (var pin in removedPins)
            {
                await repository.DeleteAsync(pin);
            }

            return true;
        }

        /// <summary>
        /// Without SSL policy errors the system's decision stands. With errors, the certificate
        /// passes only through a pin that ignores them, which the user creates by accepting the
        /// trust prompt; this path is open only with the TrustCustomCertificates feature.
        /// </summary>
        private bool ValidateServerCertificate(HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (certificate == null)
            {
                return false;
            }

            var presentedCertificate = new TrustedCertificate
            {
                Id = certificate.Thumbprint,
                PublicKey = certificate.GetPublicKeyString(),
                ExpirationDate = certificate.NotAfter,
                Issuer = certificate.Issuer,
                Subject = certificate.Subject,
                IsActive = true
            };

            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                lock (pinsLock)
                {
                    if (defaultPins.All(pin => pin.Id != presentedCertificate.Id))
                    {
                        presentedCertificate.IsDefault = true;
                        defaultPins.Add(presentedCertificate);
                    }

                    certificateStates[presentedCertificate.Id] = CertificateState.Trusted;
                }

                return true;
            }

            if (!featureConfigService.FeatureConfig.IsFeatureEnabled(ToggleableFeature.TrustCustomCertificates))
            {
                logger.Warn($"Refused certificate '{presentedCertificate.Subject}' ({sslPolicyErrors}); custom certificates are not enabled");
                lock (pinsLock)
                {
                    certificateStates[presentedCertificate.Id] = CertificateState.Untrusted;
                }

                return false;
            }

            Task<bool> prompt;
            lock (pinsLock)
            {
                var pin = customPins.FirstOrDefault(p => p.PublicKey == presentedCertificate.PublicKey);
                if (pin != null)
                {
                    var isTrusted = pin.IgnoreSslPolicyErrors;
                    pin.IsActive = true;
                    certificateStates[presentedCertificate.Id] = isTrusted ? CertificateState.Trusted : CertificateState.Untrusted;
                    return isTrusted;
                }

                // Declined during this run: refused without asking again.
                if (certificateStates.TryGetValue(presentedCertificate.Id, out var state) && state == CertificateState.Untrusted)
                {
                    return false;
                }

                if (!openPrompts.TryGetValue(presentedCertificate.Id, out prompt))
                {
                    var host = request?.RequestUri?.Host;
                    prompt = Task.Run(() => PromptForTrust(presentedCertificate, host, sslPolicyErrors));
                    openPrompts[presentedCertificate.Id] = prompt;
                }
            }

            // The handshake waits here for the user's answer; the prompt itself runs elsewhere.
            return prompt.GetAwaiter().GetResult();
        }

        private async Task<bool> PromptForTrust(TrustedCertificate presentedCertificate, string host, SslPolicyErrors sslPolicyErrors)
        {
            var isAccepted = false;

            try
            {
                var message = string.Format(AppResources.CertificateTrustPromptMessage, host, sslPolicyErrors) + "\n\n" +
                              $"{AppResources.CertificateSubjectLabel}{presentedCertificate.Subject}\n" +
                              $"{AppResources.CertificateIssuerLabel}{presentedCertificate.Issuer}\n" +
                              $"{AppResources.CertificateThumbprintLabel}{presentedCertificate.Id}\n" +
                              $"{AppResources.CertificateExpirationDateLabel}{presentedCertificate.ExpirationDate:D}\n\n" +
                              AppResources.CertificateTrustPromptQuestion;

                isAccepted = await SimpleIoc.Default.GetInstance<IDialogService>()
                    .ShowTwoButtonDialog(message, AppResources.CertificateTrustPromptTitle, AppResources.CertificateTrustPromptTrustButton, AppResources.GeneralCancel);

                if (isAccepted)
                {
                    presentedCertificate.IgnoreSslPolicyErrors = true;
                    await repository.InsertOrUpdateAsync(presentedCertificate);
                }
            }
            catch (Exception e)
            {
                logger.Error($"Trust prompt for certificate '{presentedCertificate.Subject}' failed", e);
                isAccepted = false;
            }

            lock (pinsLock)
            {
                if (isAccepted)
                {
                    customPins.Add(presentedCertificate);
                }

                certificateStates[presentedCertificate.Id] = isAccepted ? CertificateState.Trusted : CertificateState.Untrusted;
                openPrompts.Remove(presentedCertificate.Id);
            }

            logger.Info($"Certificate '{presentedCertificate.Subject}' {(isAccepted ? "pinned" : "declined")} by the user");

            return isAccepted;
        }
    }
}
