/*
 * Holds one DTLS certificate for the whole process and hands it out as a task. Initialize starts
 * generation early. Later GetCertificate calls either reuse the running task, renew an expired or
 * expiring certificate from the old one, or wrap the current certificate in a new task.
 */
using System.Threading.Tasks;
using FM.IceLink;

namespace RequesterClient.IceLink
{
    public class DtlsCertificateFactory
    {
        static Task<DtlsCertificate> certificateCreateTask;
        static DtlsCertificate certificate;

        public static void Initialize()
        {
            certificateCreateTask = GetCertificate();
        }

        /// <summary>
        /// Gets the certificate.
        /// </summary>
        /// <returns>The certificate.</returns>
        public static Task<DtlsCertificate> GetCertificate()
        {
            // While a generation is still running, callers share it instead of starting another.
            if (certificateCreateTask != null && !certificateCreateTask.IsCompleted)
            {
                return certificateCreateTask;
            }

            if (certificate == null)
            {
                return certificateCreateTask = Task.Run(() =>
                {
                    certificate = DtlsCertificate.GenerateCertificate();
                    return certificate;
                });
            }

            if (certificate.IsExpired || certificate.IsExpiring)
            {
                return certificateCreateTask = Task.Run(() =>
                {
                    certificate = DtlsCertificate.GenerateCertificateFromOldCertificate(certificate);
                    return certificate;
                });
            }

            // The certificate is still valid, so the task just returns it.
            return certificateCreateTask = Task.Run(() => { return certificate; });
        }
    }
}
