/*
 * Gives an image source for a file attachment. An image file is shown itself through its absolute
 * local path, while movies and every other type get fixed thumbnail icons.
 */
using System;
using System.Globalization;
using GalaSoft.MvvmLight.Ioc;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    public class FilePathConverter : GenericValueConverter<File, string>
    {
        /// <summary>
        /// The file-access service is resolved from SimpleIoc on first use and then shared by all
        /// instances, so it must be registered before the first image is converted.
        /// </summary>
        static readonly Lazy<IFileAccess> FileAccess = new Lazy<IFileAccess>(() => SimpleIoc.Default.GetInstance<IFileAccess>());

        public override string Convert(File value, object parameter, CultureInfo culture)
        {
            var result = default(string);

            if (value == null)
            {
                // A null file yields null, which leaves the bound image empty.
                return result;
            }

            // The media type is derived from the file's MIME type alone.
            var mediaType = File.GetMediaType(value.MimeType);
            switch (mediaType)
            {
                case MediaType.Image:
                    result = FileAccess.Value.GetAbsolutePath(value);
                    break;

                case MediaType.Movie:
                    result = ImageResources.IconThumbnailVideo;
                    break;

                // Every media type other than Image and Movie, including unknown ones, falls back
                // to the document thumbnail.
                default:
                    result = ImageResources.IconThumbnailDoc;
                    break;
            }

            return result;
        }
    }
}
