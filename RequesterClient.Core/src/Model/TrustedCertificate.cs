/*
 * Defines a certificate record stored as a SQLite table row, keyed by Id.
 */
using System;
using SQLite;

namespace SelmeVex.TeleService.RequesterClient.Core.Model
{
    public class TrustedCertificate : IStorableModel<string>
    {
        [PrimaryKey]
        public string Id { get; set; }

        public string PublicKey { get; set; }

        public DateTime ExpirationDate { get; set; }

        public string Issuer { get; set; }

        public string Subject { get; set; }

        public bool IgnoreSslPolicyErrors { get; set; }

        /// <summary>
        /// The two [Ignore] flags are not columns, so their values are lost whenever a record is
        /// reloaded from the database.
        /// </summary>
        [Ignore]
        public bool IsDefault { get; set; }

        [Ignore]
        public bool IsActive { get; set; }
    }
}
