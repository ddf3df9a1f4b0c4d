/*
 * Tracks whether any headset, wired or Bluetooth, is available and reports it as one boolean
 * through HeadsetPlugChanged. A single lazily created instance registers itself for wired plug and
 * Bluetooth headset/A2DP connection broadcasts and seeds its two flags from the AudioManager.
 * OnReceive then updates the matching flag on each broadcast and raises the event with the OR of
 * both flags.
 */
using System;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Media;
using Android.OS;

namespace Remote.Core.Droid.Call {
    public class HeadsetPlugBroadcastReceiver : BroadcastReceiver {
        /// <summary>
        /// Backing field for Instance; its first read creates the receiver and so registers the
        /// broadcasts.
        /// </summary>
        private static HeadsetPlugBroadcastReceiver instance;
        private readonly AudioManager audioManager;
        private bool headsetPluggedIn;
        private bool bluetoothHeadsetConnected;

        public event EventHandler<bool> HeadsetPlugChanged;

        public static HeadsetPlugBroadcastReceiver Instance => instance ?? (instance = new HeadsetPlugBroadcastReceiver());

        private HeadsetPlugBroadcastReceiver() {
            audioManager = Application.Context.GetSystemService(Context.AudioService) as AudioManager;

            // Without an AudioManager nothing is registered and both flags stay false.
            if (audioManager == null)
                return;

            Application.Context.RegisterReceiver(this, new IntentFilter(Intent.ActionHeadsetPlug));
            Application.Context.RegisterReceiver(this, new IntentFilter(BluetoothHeadset.ActionConnectionStateChanged));
            Application.Context.RegisterReceiver(this, new IntentFilter(BluetoothA2dp.ActionConnectionStateChanged));

            // GetDevices needs API 23, so older versions read the AudioManager's wired and
            // Bluetooth flags instead.
            if ((int) Build.VERSION.SdkInt < 23) {
                headsetPluggedIn = audioManager.WiredHeadsetOn;
                bluetoothHeadsetConnected = audioManager.BluetoothScoOn || audioManager.BluetoothA2dpOn;
            } else {
                foreach (var audioDevice in audioManager.GetDevices(GetDevicesTargets.Outputs)) {
                    switch (audioDevice.Type) {
                        case AudioDeviceType.BluetoothA2dp:
                        case AudioDeviceType.BluetoothSco:
                            bluetoothHeadsetConnected = true;
                            break;
                        case AudioDeviceType.AuxLine:
                            headsetPluggedIn = true;
                            break;
                    }
                }
            }

            RaiseHeadsetPlugChangedEvent();
        }

        public override void OnReceive(Context context, Intent intent) {
            if (intent.Action.Equals(Intent.ActionHeadsetPlug)) {
                // A missing extra defaults to 0 and counts as unplugged; only 1 means plugged.
                var hs = intent.GetIntExtra("state", 0);

                headsetPluggedIn = hs == 1;

                RaiseHeadsetPlugChangedEvent();
            } else if (BluetoothHeadset.ActionConnectionStateChanged.Equals(intent.Action) || BluetoothA2dp.ActionConnectionStateChanged.Equals(intent.Action)) {
                // A missing extra yields -1, which is not Connected; the latest broadcast from
                // either profile sets the flag.
                var state = (ProfileState) intent.GetIntExtra(BluetoothProfile.ExtraState, -1);

                bluetoothHeadsetConnected = state == ProfileState.Connected;

                RaiseHeadsetPlugChangedEvent();
            }
        }

        /// <summary>
        /// Public, so a subscriber can request the current combined state, e.g. wired false and
        /// Bluetooth true sends true.
        /// </summary>
        public void RaiseHeadsetPlugChangedEvent() {
            HeadsetPlugChanged?.Invoke(this, headsetPluggedIn || bluetoothHeadsetConnected);
        }
    }
}
