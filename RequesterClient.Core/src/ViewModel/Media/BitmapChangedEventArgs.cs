/*
 * Event data that carries an SkiaSharp bitmap together with the viewer mode it belongs to. Both
 * values are set once in the constructor and are read-only after that.
 */
using System;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SkiaSharp;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Media
{
    public class BitmapChangedEventArgs : EventArgs
    {
        public BitmapChangedEventArgs(SKBitmap bitmap, FileViewerMode mode)
        {
            Bitmap = bitmap;
            Mode = mode;
        }

        public SKBitmap Bitmap { get; }
        public FileViewerMode Mode { get; }
    }
}
