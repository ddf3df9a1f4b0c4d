/*
 * Maps each ICE URL to an IceLink server; URLs starting with "stun" (case-sensitive) get no
 * credentials, and all others get the shared username and credential.
 */
using FM.IceLink;
using System.Linq;
using TeleService.Shared.ApiModel.Ice;

namespace RequesterClient.IceLink.Extensions
{
  public static class IceServersExtensions
  {
    public static IceServer[] ToIcelink(this IceServers iceServers)
    {
      return iceServers.Urls.Select(url => url.StartsWith("stun") 
                                    ? new IceServer(url) 
                                    : new IceServer(url, iceServers.Username, iceServers.Credential)).ToArray();
    }
  }
}
