using System.Collections.Generic;
using Remote.Sdk.Models;

namespace SelmeVex.TeleService.RequesterClient.Core.Service
{
    /// <summary>
    /// The tenants an account belongs to, with the token obtained while looking them up; the token
    /// is set on the HTTP manager once a tenant is chosen.
    /// </summary>
    public class TenantInfosAndToken
    {
        public List<TenantInfo> TenantInfos { get; set; }

        public string Token { get; set; }
    }
}
