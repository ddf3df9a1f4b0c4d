using System.IO;

namespace SelmeVex.TeleService.RequesterClient.Core.Resources
{
    /// <summary>
    /// Loads platform-specific resources.
    /// </summary>
    public interface IResourceLoader
    {
        /// <summary>
        /// Gets the resource stream.
        /// </summary>
        /// <returns>The resource stream.</returns>
        /// <param name="resourcePath">Resource path.</param>
        Stream GetResourceStream(string resourcePath);

        /// <summary>
        /// Gets the string resource.
        /// </summary>
        /// <returns>The string resource.</returns>
        /// <param name="resourcePath">Resource path.</param>
        string GetStringResource(string resourcePath);
    }
}
