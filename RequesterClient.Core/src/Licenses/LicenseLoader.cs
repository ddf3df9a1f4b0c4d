/*
 * Lists and reads third-party license texts stored as embedded resources. The licenses.json index
 * is loaded once into a dictionary keyed by package id. Package names are filtered to shared
 * projects and the current platform, and each license text is read using the resource name the
 * index supplies.
 */
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Newtonsoft.Json;
using System;

namespace SelmeVex.TeleService.RequesterClient.Core.Licenses
{
	public class LicenseLoader : ILicenseLoader
	{
		readonly IDeviceManager deviceManager;
		readonly IResourceLoader resourceLoader;
		Dictionary<string, PackageInfo> packageToResourceMapping;

		public LicenseLoader(IDeviceManager deviceManager, IResourceLoader resourceLoader)
		{
			this.deviceManager = deviceManager;
			this.resourceLoader = resourceLoader;
		}

		public async Task<List<string>> GetPackageNames()
		{
			if (packageToResourceMapping == null)
			{
				await Task.Run(() =>
				{
					var text = ReadEmbeddedResource("licenses.json");
					// ToDictionary throws on a duplicate Id, so every entry in licenses.json must
					// have a unique id.
					packageToResourceMapping = JsonConvert.DeserializeObject<List<PackageInfo>>(text).ToDictionary(p => p.Id, p => p);
				});
			}

			var platform = deviceManager.IsAndroid ? "droid" : (deviceManager.IsIOS ? "ios" : "uwp");

			return packageToResourceMapping.Values
					.Where(p =>
					{
						// Project names are joined without separators and lowercased, so ["Core",
						// "Droid"] becomes "coredroid" and matches on "core".
						var projects = string.Concat(p.Projects).ToLower();
						return projects.Contains("sdk") || projects.Contains("core") || projects.Contains("forms") || projects.Contains(platform);
					})
					.Select(p => p.Id)
					.ToList();
		}

		public async Task<string> GetLicense(string packageName)
		{
			if (packageToResourceMapping == null)
			{
				await GetPackageNames();
			}
			if (packageToResourceMapping == null)
			{
				throw new Exception("Unable to find package name file mapping");
			}
			if (!packageToResourceMapping.ContainsKey(packageName))
			{
				throw new Exception($"Unable to find license file for {packageName}");
			}

			return await Task.Run(() => ReadEmbeddedResource(packageToResourceMapping[packageName].Url));
		}

		string ReadEmbeddedResource(string resourceName)
		{
			// Resource names are prefixed with this class's namespace, so licenses.json becomes
			// SelmeVex.TeleService.RequesterClient.Core.Licenses.licenses.json.
			var path = $"{GetType().Namespace}.{resourceName}";
			return resourceLoader.GetStringResource(path);
		}
	}
}
