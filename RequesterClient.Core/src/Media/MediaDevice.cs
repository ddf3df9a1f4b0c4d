namespace SelmeVex.TeleService.RequesterClient.Core.Media
{
    /// <summary>
    /// Media device.
    /// </summary>
    public class MediaDevice
    {
        /// <summary>
        /// Gets the ID of the device.
        /// </summary>
        /// <value>The ID.</value>
        public string Id { get; }
        /// <summary>
        /// Gets the user friendly name of the device.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelmeVex.TeleService.RequesterClient.Core.Media.MediaDevice"/> class.
        /// </summary>
        /// <param name="id">Identifier.</param>
        /// <param name="name">Name.</param>
        public MediaDevice(string id, string name)
        {
            // Both values are stored as given; null is not rejected.
            Id = id;
            Name = name;
        }
    }
}
