namespace SelmeVex.TeleService.RequesterClient.Core.Resources
{
    /// <summary>
    /// Interface for asset load.
    /// </summary>
    public interface IAssetLoader
    {
        /// <summary>
        /// Loads the string asset.
        /// </summary>
        /// <returns>The string asset.</returns>
        /// <param name="assetName">Asset name.</param>
        string LoadStringAsset(string assetName);
    }
}
