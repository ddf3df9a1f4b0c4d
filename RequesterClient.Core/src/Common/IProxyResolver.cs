/*
 * Asynchronously resolves the proxy configured for a given URI and returns it as a Uri.
 */
using System;

using System.Threading.Tasks;



namespace SelmeVex.TeleService.RequesterClient.Core.Common

{

    public interface IProxyResolver

    {

        Task<Uri> GetConfiguredProxy(Uri uriToCheck);

    }

}
