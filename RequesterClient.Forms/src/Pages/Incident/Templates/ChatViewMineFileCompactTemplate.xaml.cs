/*
 * Displays a file message in a chat list as a media cell whose thumbnail is the XAML CachedImage.
 * On desktop, a left press on the frame runs the message's file-handle command and a right press
 * runs its long-press command. Other device idioms get a long-press effect instead.
 */
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Forms.Interaction;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FFImageLoading.Forms;
using SelmeVex.TeleService.RequesterClient.Forms.Views.Component;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatViewMineFileCompactTemplate : ChatViewMediaCell
    {
        /// <summary>
        /// Hands the XAML-declared CachedImage to the ChatViewMediaCell base as the thumbnail it
        /// works with.
        /// </summary>
        protected override CachedImage ThumbnailImage => CachedImage;

        public ChatViewMineFileCompactTemplate()
        {
            InitializeComponent();

            // Scales the XAML-set alpha by 0.3, so a fully opaque background ends at 30% opacity.
            DownloadButton.BackgroundColor = DownloadButton.BackgroundColor.MultiplyAlpha(0.3);

            // The two branches are exclusive, so the frame gets exactly one of these effects.
            if (Device.Idiom == TargetIdiom.Desktop)
            {
                var touchEffect = new TouchEffect();
                touchEffect.TouchAction += OnTouchEffectAction;
                Frame.Effects.Add(touchEffect);
            }
            else
                Frame.Effects.Add(new LongPressedEffect());
        }

        private void OnTouchEffectAction(object sender, TouchActionEventArgs args)
        {
            // Only the press acts, so releases and moves never fire a command.
            if (args.Type != TouchActionType.Pressed)
                return;

            // A binding context that is not a MessageFileViewModel leaves message null, and
            // neither command runs; other mouse buttons are ignored.
            var message = BindingContext as MessageFileViewModel;
            switch (args.MouseButtonType)
            {
                case MouseButtonType.Left:
                    message?.FileHandleCommand.ExecuteAsync();
                    break;
                case MouseButtonType.Right:
                    message?.LongPressCommand.ExecuteAsync();
                    break;
            }
        }
    }
}
