/*
 * Reads a bundled Android asset by name and returns its whole contents as a string, decoded by
 * StreamReader's default encoding, then disposes the stream.
 */
using System.IO;
using Android.App;
using Android.Content.Res;
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace Remote.Core.Droid.Utility
{
    public class AssetLoader : IAssetLoader
    {
        public string LoadStringAsset(string assetName)
        {
            using (var reader = new StreamReader(Application.Context.Assets.Open(assetName, Access.Buffer)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
