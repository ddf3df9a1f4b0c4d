using System.IO;
using System.Reflection;

namespace SelmeVex.TeleService.RequesterClient.Core.Resources
{
    /// <summary>
    /// Resource loader base class
    /// </summary>
    public class ResourceLoader : IResourceLoader
    {
        /// <summary>
        /// Gets the resource stream.
        /// </summary>
        /// <returns>The resource stream.</returns>
        /// <param name="resourcePath">Resource path.</param>
        public Stream GetResourceStream(string resourcePath)
        {
            // Reads only from this assembly, so the resource path must be the full manifest name
            // of a resource embedded in this Core library.
            var assembly = typeof(ResourceLoader).GetTypeInfo().Assembly;
            // Returns null if no resource has that name.
            return assembly.GetManifestResourceStream(resourcePath);
        }

        /// <summary>
        /// Gets the string resource.
        /// </summary>
        /// <returns>The string resource.</returns>
        /// <param name="resourcePath">Resource path.</param>
        public string GetStringResource(string resourcePath)
        {
            using (Stream stream = this.GetResourceStream(resourcePath))
            {
                // A null stream from a missing resource makes this constructor throw
                // ArgumentNullException.
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
