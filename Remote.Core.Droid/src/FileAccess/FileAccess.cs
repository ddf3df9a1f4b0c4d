/*
 * Supplies Android folder paths and opens a local file in another app through a chooser.
 * OpenFileWithChooser exposes the file as a FileProvider content URI with read permission granted,
 * typed by GetMimeType from the file extension. It then offers either a view intent alone or a
 * send intent with viewing listed as an alternative.
 */
using System.Threading.Tasks;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Webkit;
using Java.IO;
using Plugin.CurrentActivity;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using ActivityFlags = Android.Content.ActivityFlags;
using Application = Android.App.Application;
using Environment = System.Environment;
using File = Java.IO.File;
using FileProvider = Android.Support.V4.Content.FileProvider;
using FileUri = Android.Net.Uri;
using Path = System.IO.Path;

namespace Remote.Core.Droid.FileAccess
{
    public class FileAccess : BaseFileAccess
    {
        public override string AppFolder => Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        public override string TempFolder => Path.GetTempPath();

        /// <summary>
        /// The database lives in the same personal folder as AppFolder.
        /// </summary>
        public override string DatabaseFolder => AppFolder;

        public override Task OpenFileWithChooser(string filePath, bool share = false)
        {
            var file = new File(filePath);

            // A missing file is logged, and the call completes without showing anything.
            if (!file.Exists())
            {
                Logger.Error($"File doesn't exist:{file}, {file.AbsolutePath}");
                return Task.CompletedTask;
            }

            // The authority is the package name plus .fileprovider, so package my.app gives
            // my.app.fileprovider; it must match a provider the app declares.
            var contentUri = FileProvider.GetUriForFile(Application.Context, $"{Application.Context.PackageName}.fileprovider", file);
            var intent = ShareCompat.IntentBuilder.From(CrossCurrentActivity.Current.Activity).SetStream(contentUri).Intent;
            intent.SetAction(Intent.ActionView);
            intent.SetDataAndType(contentUri, GetMimeType(filePath));
            intent.AddFlags(ActivityFlags.GrantReadUriPermission);

            Intent chooserIntent;
            if (share)
            {
                // The send copy keeps the stream, data and permission flag, and the original view
                // intent is listed as an alternate in the chooser.
                var sendIntent = new Intent(intent);
                sendIntent.SetAction(Intent.ActionSend);

                chooserIntent = Intent.CreateChooser(sendIntent, AppResources.OpenFileWithChooserSelectApp);
                chooserIntent.PutExtra(Intent.ExtraAlternateIntents, new IParcelable[] { intent });
            }
            else
            {
                chooserIntent = Intent.CreateChooser(intent, AppResources.OpenFileWithChooserSelectApp);
            }

            CrossCurrentActivity.Current.Activity.StartActivity(chooserIntent);
            return Task.CompletedTask;
        }

        private string GetMimeType(string url)
        {
            string mimeType = null;
            // For example, /files/report.pdf yields pdf and then application/pdf, while an unknown
            // extension leaves the result null.
            var extension = MimeTypeMap.GetFileExtensionFromUrl(url);
            if (extension != null)
            {
                mimeType = MimeTypeMap.Singleton.GetMimeTypeFromExtension(extension);
            }
            return mimeType;
        }
    }
}
