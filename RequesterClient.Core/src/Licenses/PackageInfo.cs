/*
 * One entry of licenses.json: the package id, the resource name of its license text, and the
 * projects that use it.
 */
using System.Collections.Generic;

namespace SelmeVex.TeleService.RequesterClient.Core.Licenses
{
	public class PackageInfo
	{
		public string Id { get; set; }

		public string Url { get; set; }

		public List<string> Projects { get; set; }
	}
}
