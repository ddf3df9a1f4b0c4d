/*
 * Asks WebRequest.DefaultWebProxy for the proxy for an address and returns it as a completed task,
 * or null when no default proxy exists.
 */
using System;
using System.Net;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Common
{
    public class CommonProxyResolver : IProxyResolver
    {
        public Task<Uri> GetConfiguredProxy(Uri uriToCheck)
        {
            return Task.FromResult(WebRequest.DefaultWebProxy?.GetProxy(uriToCheck));
        }
    }
}
