/*
 * Code-behind for a file message cell in the chat: on desktop, pressing the left mouse button runs
 * the bound model's file command and the right button its long-press command, while other devices
 * get a long-press effect on the frame.
 */
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Forms.Interaction;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Views.Component;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident.Templates
{
    public partial class ChatViewMineFileTemplate : ChatViewMediaCell
    {
        /// <summary>
        /// Hands the XAML image to the base cell as its thumbnail.
        /// </summary>
        protected override FFImageLoading.Forms.CachedImage ThumbnailImage => CachedImage;

        public ChatViewMineFileTemplate()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which creates the button; scaling its alpha by 0.3
            // leaves an opaque color 30% opaque.
            DownloadButton.BackgroundColor = DownloadButton.BackgroundColor.MultiplyAlpha(0.3);

            if (Device.Idiom == TargetIdiom.Desktop)
            {
                var touchEffect = new TouchEffect();
                touchEffect.TouchAction += OnTouchEffectAction;
                Frame.Effects.Add(touchEffect);
            }
            else
            {
                Frame.Effects.Add(new LongPressedEffect());
            }
        }

        private void OnTouchEffectAction(object sender, TouchActionEventArgs args)
        {
            // Only presses act; other touch events return at once.
            if (args.Type != TouchActionType.Pressed) return;

            // A context that is not a MessageFileViewModel yields null, so neither command runs.
            var model = BindingContext as MessageFileViewModel;

            switch (args.MouseButtonType)
            {
                case MouseButtonType.Left:
                    model?.FileHandleCommand.ExecuteAsync();
                    break;
                case MouseButtonType.Right:
                    model?.LongPressCommand.ExecuteAsync();
                    break;
            }
        }
    }
}
