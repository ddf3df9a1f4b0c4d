namespace SelmeVex.TeleService.RequesterClient.Core.Certificates
{
    /// <summary>
    /// Outcome of the pin check for a server certificate, as kept in
    /// ICertificatePinManager.CertificateStates.
    /// </summary>
    public enum CertificateState
    {
        /// <summary>
        /// Not checked yet.
        /// </summary>
        Unknown,

        /// <summary>
        /// Matched one of the trusted pins, default or user-added.
        /// </summary>
        Trusted,

        /// <summary>
        /// Matched no pin and was not accepted, so connections using it are refused.
        /// </summary>
        Untrusted
    }
}
