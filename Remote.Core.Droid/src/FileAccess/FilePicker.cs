/*
 * Picking files is unsupported on this platform, and every call to PickFileAsync throws
 * NotSupportedException.
 */
using System;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;

namespace Remote.Core.Droid.FileAccess
{
    public class FilePicker : IFilePicker
    {
        public Task<Plugin.Media.Abstractions.MediaFile> PickFileAsync(Plugin.Media.Abstractions.PickMediaOptions options = null) => throw new NotSupportedException();
    }
}
