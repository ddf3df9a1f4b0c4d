/*
 * Declares loading license text by package name and listing the available package names.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Licenses
{
    public interface ILicenseLoader
    {
        Task<string> GetLicense(string packageName);

        Task<List<string>> GetPackageNames();
    }
}
