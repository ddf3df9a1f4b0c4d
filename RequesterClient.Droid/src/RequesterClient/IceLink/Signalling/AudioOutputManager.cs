/*
 * Tracks where call audio goes on Android (headphones, speaker or loudspeaker) using the system
 * AudioManager and headset plug events. Init must run first, because it fetches the AudioManager
 * and subscribes to the plug receiver. Until then, IsLoudspeakerOn reads false and its setter does
 * nothing. On each plug change the speakerphone setting is reapplied, and AudioRouteChanged
 * reports the new route by its display name. Dispose unsubscribes, puts the audio mode back to
 * Normal and drops all route handlers.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.Media;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using Remote.Core.Droid.Call;
using AppContext = Android.App.Application;
using Resources = SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace RequesterClient.IceLink.Signalling
{
    /// <summary>
    /// Audio output manager.
    /// </summary>
    public class AudioOutputManager : IAudioOutputMedia, IDisposable
    {
        private AudioManager audioManager;
        private bool isLoudSpeakerManuallyToggled;

        public AudioOutputType AudioOutputType
        {
            get
            {
                // IsLoudspeakerOn is false whenever a headset is plugged in, so a headset always
                // gives Headphones. Without a headset, the result is Loudspeaker or Speaker
                // depending on IsLoudspeakerOn.
                if (IsHeadsetPluggedIn && !IsLoudspeakerOn)
                {
                    return AudioOutputType.Headphones;
                }
                if (!IsLoudspeakerOn)
                {
                    return AudioOutputType.Speaker;
                }
                return AudioOutputType.Loudspeaker;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is loud speaker enabled.
        /// </summary>
        /// <value><c>true</c> if this instance is loud speaker enabled; otherwise, <c>false</c>.</value>
        public bool IsLoudspeakerOn
        {
            get
            {
                if (audioManager == null)
                {
                    return false;
                }
                // With no headset plugged in, a tablet counts as loudspeaker whatever the
                // speakerphone flag says.
                var isTablet = GalaSoft.MvvmLight.Ioc.SimpleIoc.Default
                                    .GetInstance<IDeviceManager>().IsTablet;
                return !IsHeadsetPluggedIn && (isTablet || audioManager.SpeakerphoneOn);
            }
            set
            {
                // Requests made while a headset is plugged in are dropped, so the manual choice is
                // neither stored nor applied.
                if (audioManager == null || IsHeadsetPluggedIn)
                {
                    return;
                }
                // The choice is remembered so HeadsetPlugChanged can restore it after a headset is
                // unplugged.
                isLoudSpeakerManuallyToggled = value;
                audioManager.SpeakerphoneOn = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is headset plugged in.
        /// </summary>
        /// <value><c>true</c> if this instance is headset plugged in; otherwise, <c>false</c>.</value>
        public bool IsHeadsetPluggedIn { get; private set; }

        public event EventHandler<MediaDevice> AudioRouteChanged;

        /// <summary>
        /// Init this instance.
        /// </summary>
        public void Init()
        {
            audioManager = AppContext.Context.GetSystemService(Context.AudioService) as AudioManager;
            if (audioManager == null)
            {
                return;
            }
            // Each session starts with the manual loudspeaker choice off.
            isLoudSpeakerManuallyToggled = false;
            HeadsetPlugBroadcastReceiver.Instance.HeadsetPlugChanged += HeadsetPlugChanged;
            // Asks the receiver to raise its event right away, so HeadsetPlugChanged can set the
            // starting plug state and route.
            HeadsetPlugBroadcastReceiver.Instance.RaiseHeadsetPlugChangedEvent();
        }

        /// <summary>
        /// Dispose this instance.
        /// </summary>
        public void Dispose()
        {
            HeadsetPlugBroadcastReceiver.Instance.HeadsetPlugChanged -= HeadsetPlugChanged;
            audioManager.Mode = Mode.Normal;
            audioManager = null;
            AudioRouteChanged = null;
        }

        private async void HeadsetPlugChanged(object sender, bool isPluggedIn)
        {
            IsHeadsetPluggedIn = isPluggedIn;
            // Waits 300 ms before reapplying the route.
            await Task.Delay(300);
            // On plug-in, IsHeadsetPluggedIn is already true, so the setter returns without
            // change. On unplug, the speakerphone goes back to the last manual choice. For
            // example, a loudspeaker that was on before plugging in is on again after unplugging.
            IsLoudspeakerOn = !isPluggedIn && isLoudSpeakerManuallyToggled;
            AudioRouteChanged?.Invoke(this, new MediaDevice(string.Empty, IsLoudspeakerOn ?
                                                     Resources.AppResources.AudioOutputLoudspeaker :
                                                     IsHeadsetPluggedIn ?
                                                      Resources.AppResources.AudioOutputHeadphones :
                                                     Resources.AppResources.AudioOutputSpeaker));
        }
    }
}
