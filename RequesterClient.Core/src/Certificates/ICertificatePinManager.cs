/*
 * Contract for certificate pinning: set up the pins, build an HttpMessageHandler for outgoing
 * requests, list the pins, remove all of them or one by public key, and expose a CertificateState
 * for each string key.
 */
using System.Collections.Generic;

using System.Net.Http;

using System.Threading.Tasks;

using SelmeVex.TeleService.RequesterClient.Core.Model;



namespace SelmeVex.TeleService.RequesterClient.Core.Certificates

{

    public interface ICertificatePinManager

    {

        IReadOnlyDictionary<string, CertificateState> CertificateStates { get; }



        Task InitializeCertificatePinning();

        HttpMessageHandler CreateSecureHttpClientHandler();

        IReadOnlyList<TrustedCertificate> GetCertificatePins();

        Task ClearAllPins();

        Task<bool> RemovePin(string publicKey);

    }

}
