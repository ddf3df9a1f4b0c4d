/*
 * Handles calls while the app is in the background. BackgroundCallService is called from shared
 * code; it builds intents carrying the action constants and starts BackgroundService, whose
 * OnHandleIntent sends each action to a private handler. Those handlers show or dismiss local
 * notifications and pass accept, decline and end to the IGroupCallManager taken from SimpleIoc.
 * They also hold a Wi-Fi lock while a call runs in the background, and a short screen wake lock
 * when an invite arrives on a device that is not interactive. The locks live in instance fields,
 * so a release only affects a lock taken by the same service instance. BackgroundCallService
 * separately keeps one static bright-screen wake lock for calls shown in the foreground.
 */
using Android.App;
using Android.Content;
using Android.Media;
using Android.Net.Wifi;
using Android.OS;
using Android.Support.V4.Content;
using Android.Util;
using SelmeVex.TeleService.RequesterClient.Core;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Droid.Notifications;
using System;
using Plugin.CurrentActivity;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using GalaSoft.MvvmLight.Ioc;

namespace SelmeVex.TeleService.RequesterClient.Droid.Services
{
    /// <summary>
    /// With Exported set to false, only this app can start the service; the intents built by
    /// BackgroundCallService name the class explicitly.
    /// </summary>
    [Android.App.Service(Exported = false)]
    [IntentFilter(new string[] { ActionGoToBackground, ActionResumeCall, ActionEndCall, ActionIncomingCallBackground, ActionAcceptCallBackground, ActionDeclineCallBackground })]
    public class BackgroundService : Android.App.IntentService
    {
        public const string Tag = "BackgroundService";

        public const string ActionIncomingCallBackground = "com.selmevex.remote.action.incomingcallbackground";
        public const string ActionAcceptCallBackground = "com.selmevex.remote.action.answercallbackground";
        public const string ActionDeclineCallBackground = "com.selmevex.remote.action.declinecallbackground";
        public const string ActionCallCanceledBackground = "com.selmevex.remote.action.callcanceledbackground";

        public const string ActionGoToBackground = "com.selmevex.remote.action.gotobackground";
        public const string ActionEndCall = "com.selmevex.remote.action.endcall";
        public const string ActionResumeCall = "com.selmevex.remote.action.resumecall";

        // Extra key for the caller name shown in the ongoing-call notification; GoToBackground
        // does nothing when this key is absent.
        public const string ExtraClientName = "com.selmevex.remote.action.clientname";

        // Created lazily by AquireWifiLock and set back to null on release, so each background
        // session creates a new lock.
        private WifiManager.WifiLock wifiLock;
        // Set only when an invite arrives while the device is not interactive; it also times out
        // on its own after 30 seconds.
        private PowerManager.WakeLock wakelock;

        // The name passed to IntentService is used as the name of its worker thread.
        public BackgroundService() : base("BackgroundService")
        {
        }

        public override void OnCreate()
        {
            base.OnCreate();
            Log.Debug(Tag, "Service created!");
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            Log.Debug(Tag, "Service destroyed!");
        }

        // Does not call the base method, so the intent is handled right here on the calling thread
        // instead of the IntentService queue. Sticky asks Android to recreate the service after it
        // is killed, which redelivers a null intent, and OnHandleIntent ignores that.
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            OnHandleIntent(intent);

            return StartCommandResult.Sticky;
        }

        protected override void OnHandleIntent(Intent intent)
        {
            Log.Debug(Tag, "[INFO] BackgroundService.OnHandleIntent " + intent?.Action);
            if (intent == null)
            {
                return;
            }

            // Any action not listed below is ignored.
            switch (intent.Action)
            {
                case ActionGoToBackground:
                    GoToBackground(intent.Extras);
                    break;
                case ActionEndCall:
                    EndCall();
                    break;
                case ActionResumeCall:
                    ResumeCall();
                    break;
                case ActionIncomingCallBackground:
                    IncomingCall(intent.Extras);
                    break;
                case ActionAcceptCallBackground:
                    AnswerCall(intent.Extras);
                    break;
                case ActionDeclineCallBackground:
                    DeclineCall(intent.Extras);
                    break;
                case ActionCallCanceledBackground:
                    CallCanceled(intent.Extras);
                    break;
            }
        }

        // The invite was withdrawn, so only the ringing notification and the screen wake lock need
        // undoing.
        private void CallCanceled(Bundle intentExtras)
        {
            LocalNotificationHelper.DismissNotification(BackgroundNotificationRequestCodes.IncomingCallInBackground);

            ReleaseScreenWakeLock();
        }

        // Because this is async void, errors after the first await cannot reach the caller, so the
        // call work is wrapped in its own try/catch.
        private async void AnswerCall(Bundle intentExtras)
        {
            if (intentExtras == null)
            {
                return;
            }

            // With no tracked activity, the app UI is not running, so the splash screen is
            // launched as a new task, which is required when starting from a non-activity context.
            // Otherwise MainActivity is brought to the front and the top instance is reused.
            var isFirstLaunch = CrossCurrentActivity.Current.Activity == null;

            var firstLaunchType = isFirstLaunch ? typeof(SplashScreen) : typeof(MainActivity);

            var intent = new Intent(this, firstLaunchType);
            if (!isFirstLaunch)
            {
                intent.AddFlags(ActivityFlags.ReorderToFront | ActivityFlags.SingleTop);
                CrossCurrentActivity.Current.Activity.StartActivity(intent);
            }
            else
            {
                intent.AddFlags(ActivityFlags.NewTask);
                Android.App.Application.Context.StartActivity(intent);
            }

            // Runs before the awaited accept, so the ringing stops even if accepting throws.
            LocalNotificationHelper.DismissNotification(BackgroundNotificationRequestCodes.IncomingCallInBackground);
            LocalNotificationHelper.StopAllCallSoundsAndVibrations();

            try
            {
                var callManager = SimpleIoc.Default.GetInstance<IGroupCallManager>();
                await callManager.AcceptCallInviteAsync();

                var navigationService = SimpleIoc.Default.GetInstance<INavigationServiceAsync>();
                // Navigates only if the accept left a call active and the conference page is not
                // already showing, which avoids pushing the page twice.
                if(callManager.IsCallActive && navigationService.CurrentPage != NavigationTarget.ConferencePage)
                {
                    await navigationService.NavigateTo(NavigationTarget.ConferencePage, null);
                }
            }
            catch (Exception ex)
            {
                Log.Error(Tag, ex.ToString());
            }
        }

        private async void DeclineCall(Bundle intentExtras)
        {
            Log.Debug(Tag, "Decline Call");
            if (intentExtras == null)
            {
                return;
            }

            // Clears the notification and the wake lock before the awaited decline, so both are
            // released even if the decline fails.
            LocalNotificationHelper.DismissNotification(BackgroundNotificationRequestCodes.IncomingCallInBackground);

            ReleaseScreenWakeLock();

            try
            {
                await SimpleIoc.Default.GetInstance<IGroupCallManager>().DeclineCallInviteAsync();
            }
            catch (Exception ex)
            {
                Log.Error(Tag, ex.ToString());
            }
        }

        // Releases the Wi-Fi lock and the notification before awaiting EndCallAsync, so they are
        // cleared even if ending the call throws.
        private async void EndCall()
        {
            ReleaseWifiLock();
            LocalNotificationHelper.DismissNotification(BackgroundNotificationRequestCodes.OngoingCallInBackground);

            try
            {
                await SimpleIoc.Default.GetInstance<IGroupCallManager>().EndCallAsync();
            }
            catch (Exception ex)
            {
                Log.Error(Tag, ex.Message);
            }
        }

        // The user came back to the call in the app, so only the background state is undone and
        // the call itself keeps going.
        private void ResumeCall()
        {
            ReleaseWifiLock();

            LocalNotificationHelper.DismissNotification(BackgroundNotificationRequestCodes.OngoingCallInBackground);
        }

        private void IncomingCall(Bundle intentExtras)
        {
            Log.Debug(Tag, "Incoming Call");
            if (intentExtras == null)
            {
                return;
            }

            AquireScreenWakeLock();
        }

        private void GoToBackground(Bundle intentExtras)
        {
            if (intentExtras == null || !intentExtras.ContainsKey(ExtraClientName))
            {
                return;
            }

            // Shows the ongoing-call notification, which gives the user a way back to the call or
            // a way to end it.
            LocalNotificationHelper.ShowBackgroundCallNotification(intentExtras.GetString(ExtraClientName));

            AquireWifiLock();
        }

        private void AquireWifiLock()
        {
            var wiFiManager = WifiManager.FromContext(this);

            if (wifiLock == null)
            {
                // WifiMode.Full keeps the Wi-Fi radio active while the screen is off, so the
                // call's network connection does not drop.
                wifiLock = wiFiManager.CreateWifiLock(Android.Net.WifiMode.Full, "selmevex_wifi_lock");
            }

            wifiLock.Acquire();
        }

        private void ReleaseWifiLock()
        {
            if (wifiLock == null)
            {
                return;
            }

            wifiLock.Release();
            wifiLock = null;
        }

        // Returns early if the screen is already on. ScreenDim together with AcquireCausesWakeup
        // turns the screen on for the incoming invite.
        private void AquireScreenWakeLock()
        {
            var powerManager = PowerManager.FromContext(this);
            if(powerManager.IsInteractive)
            {
                return;
            }

            wakelock = powerManager.NewWakeLock(WakeLockFlags.ScreenDim | WakeLockFlags.AcquireCausesWakeup, "invitewake");
            // The timeout is 30000 ms, so the lock ends after 30 seconds even if no decline or
            // cancel ever arrives.
            wakelock.Acquire(30000);
        }

        private void ReleaseScreenWakeLock()
        {
            if(wakelock == null)
            {
                return;
            }

            // Checks IsHeld because the 30-second timeout may already have released the lock.
            if (wakelock.IsHeld)
            {
                wakelock.Release();
            }
            wakelock = null;
        }
    }

    /// <summary>
    /// A null current activity makes the start calls below do nothing, because of the ?. operator.
    /// </summary>
    public class BackgroundCallService : IBackgroundCallService
    {
        private const string Tag = "BackgroundCallService";

        private const string CallWakeLockTag = "callwakelock";

        /// <summary>
        /// Static, so every instance shares one lock; it is created once and then reused.
        /// </summary>
        private static Android.OS.PowerManager.WakeLock callWakeLock;

        /// <summary>
        /// Lazy delays the PowerManager lookup until its first use.
        /// </summary>
        private static readonly Lazy<PowerManager> PowerManager = new Lazy<PowerManager>(() => Android.OS.PowerManager.FromContext(Android.App.Application.Context));

        public void SendCallToBackground(string callerName)
        {
            var intent = new Intent(BackgroundService.ActionGoToBackground, null, Android.App.Application.Context, typeof(BackgroundService));
            // A null name is replaced with the UnknownCaller text, so the extra that
            // GoToBackground requires is always present.
            intent.PutExtra(BackgroundService.ExtraClientName, callerName ?? AppResources.UnknownCaller);

            CrossCurrentActivity.Current.Activity?.StartService(intent);
        }

        public void ResumeFromBackground()
        {
            var intent = new Intent(BackgroundService.ActionResumeCall, null, Android.App.Application.Context, typeof(BackgroundService));
            CrossCurrentActivity.Current.Activity?.StartService(intent);

            // Both notifications are also dismissed here, so they clear even when there is no
            // activity to start the service from.
            LocalNotificationHelper.DismissNotification(BackgroundNotificationRequestCodes.IncomingCallInBackground);
            LocalNotificationHelper.DismissNotification(BackgroundNotificationRequestCodes.OngoingCallInBackground);
        }

        /// <summary>
        /// The check is the opposite of BackgroundService's: this lock is taken only while the
        /// screen is interactive, to keep it bright during a call. It has no timeout, so it is held
        /// until ReleaseScreenWakeLock runs.
        /// </summary>
        public void AquireScreenWakeLock()
        {
            if(!PowerManager.Value.IsInteractive)
            {
                return;
            }

            if (callWakeLock == null)
            {
                callWakeLock = PowerManager.Value.NewWakeLock(Android.OS.WakeLockFlags.ScreenBright | Android.OS.WakeLockFlags.AcquireCausesWakeup, CallWakeLockTag);
            }

            // The IsHeld check keeps repeated calls from stacking up acquisitions.
            if(!callWakeLock.IsHeld)
            {
                callWakeLock.Acquire();
                Log.Debug(Tag, "WakeLock aquired");
            }
            else
            {
                Log.Debug(Tag, "WakeLock already held");
            }
        }

        public void ReleaseScreenWakeLock()
        {
            if(callWakeLock != null && callWakeLock.IsHeld)
            {
                callWakeLock.Release();
                Log.Debug(Tag, "WakeLock released");
            }
            else
            {
                Log.Debug(Tag, "WakeLock not held");
            }
        }
    }
}
