/*
 * Chat cell that shows a message file's thumbnail in an image supplied by a subclass. A new
 * binding context that is a MessageFileViewModel sets the image source and is kept; while the cell
 * is on screen it listens for ThumbnailUrl changes to reload the image and for download events to
 * write debug logs. Appearing subscribes and disappearing unsubscribes both sets of handlers, and
 * each subscription unsubscribes first so repeated appearances never stack handlers.
 */
using FFImageLoading.Forms;
using GalaSoft.MvvmLight.Ioc;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Component
{
    public class ChatViewMediaCell : ChatViewCell
    {
        private MessageFileViewModel messageFileViewModel;

        /// <summary>
        /// Returns null unless a subclass overrides it; only the debug event methods check it for
        /// null.
        /// </summary>
        protected virtual CachedImage ThumbnailImage { get; }

        protected override void OnBindingContextChanged()
        {
            // Cleared first so a reused cell does not keep showing the previous message's
            // thumbnail.
            this.ThumbnailImage.Source = null;
            if (this.BindingContext is MessageFileViewModel)
            {
                var messageFileViewModel = this.BindingContext as MessageFileViewModel;
                this.messageFileViewModel = messageFileViewModel;
                this.ThumbnailImage.Source = messageFileViewModel.ThumbnailUrl;
            }

            base.OnBindingContextChanged();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Without a file view model there is nothing to watch, so no handlers are attached.
            if (this.messageFileViewModel == null)
            {
                return;
            }

            this.RegisterThumnailImageDebugEvents();
            this.messageFileViewModel.PropertyChanged -= this.FileModelPropertyChangedHandler;
            this.messageFileViewModel.PropertyChanged += this.FileModelPropertyChangedHandler;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            if (this.messageFileViewModel == null)
            {
                return;
            }

            this.UnregisterThumbnaiImageDebugEvents();
            this.messageFileViewModel.PropertyChanged -= this.FileModelPropertyChangedHandler;
        }

        private void FileModelPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            if (this.messageFileViewModel == null || e.PropertyName != nameof(this.messageFileViewModel.ThumbnailUrl))
            {
                return;
            }

            // Setting null first makes the image load again even when the new source equals the
            // current one, since assigning an equal value to a bindable property raises no change.
            this.ThumbnailImage.Source = null;
            this.ThumbnailImage.Source = this.messageFileViewModel.ThumbnailUrl;
        }

        private void RegisterThumnailImageDebugEvents()
        {
            if (this.ThumbnailImage == null)
            {
                SimpleIoc.Default.GetInstance<ILogger>()
                    .Warn("Unable to assign ThumbnailImage debug logs, ThumbnailImage is null");
                return;
            }

            this.UnregisterThumbnaiImageDebugEvents();
            this.ThumbnailImage.DownloadStarted += this.OnThumbnailDownloadStarted;
            this.ThumbnailImage.Error += this.OnThumbnailDownloadError;
            this.ThumbnailImage.Success += this.OnThumbnailDownloadSuccess;
        }

        private void UnregisterThumbnaiImageDebugEvents()
        {
            if (this.ThumbnailImage == null)
            {
                return;
            }

            this.ThumbnailImage.DownloadStarted -= this.OnThumbnailDownloadStarted;
            this.ThumbnailImage.Error -= this.OnThumbnailDownloadError;
            this.ThumbnailImage.Success -= this.OnThumbnailDownloadSuccess;
        }

        private void OnThumbnailDownloadStarted(object sender, FFImageLoading.Args.DownloadStartedEventArgs args)
        {
            // The three log handlers read the current Source and tag each message with the same
            // fixed prefix.
            SimpleIoc.Default.GetInstance<ILogger>()
                .Debug($"[ChatViewMine] Start download of thumbnail: {this.ThumbnailImage.Source.ToString()}");
        }

        private void OnThumbnailDownloadError(object sender, FFImageLoading.Args.ErrorEventArgs args)
        {
            SimpleIoc.Default.GetInstance<ILogger>()
                .Debug(
                    $"[ChatViewMine] Download of thumbnail {this.ThumbnailImage.Source.ToString()} failed: {args.Exception.Message}");
        }

        private void OnThumbnailDownloadSuccess(object sender, FFImageLoading.Args.SuccessEventArgs args)
        {
            SimpleIoc.Default.GetInstance<ILogger>()
                .Debug(
                    $"[ChatViewMine] Download of thumbnail {this.ThumbnailImage.Source.ToString()} success: {args.LoadingResult.ToString()}");
        }
    }
}
