/*
 * Sets the tenant id header on an HttpClient's defaults, so later requests carry it.
 */
using System.Net.Http;

namespace Remote.Sdk.Extensions
{
    public static class HttpClientExtensions
    {
        public static void SetTenantId(this HttpClient httpClient, int tenantId)
        {
            // Removing first keeps the header at a single value.
            if (httpClient.DefaultRequestHeaders.Contains("tortevex-tid"))
            {
                httpClient.DefaultRequestHeaders.Remove("tortevex-tid");
            }

            httpClient.DefaultRequestHeaders.Add("tortevex-tid", new[] { tenantId.ToString() });
        }
    }

}
