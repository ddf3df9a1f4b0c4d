/*
 * Gets the Firebase push token that the base registration flow needs, returning it as the first
 * element of a tuple whose second element is null. RegisterOnPlatformService first asks Firebase
 * for the current token. If none is available yet, it waits on a TaskCompletionSource that
 * TokenRefreshed completes when a token arrives later. Cancelling the passed token cancels that
 * wait. Whichever of the direct fetch, the refresh or the cancellation comes first sets the
 * result, and later attempts are ignored.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.Gms.Extensions;
using Firebase.Iid;
using Java.Interop;
using Plugin.Connectivity.Abstractions;
using Plugin.Settings.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Service;


namespace SelmeVex.TeleService.RequesterClient.Droid.Notifications
{
    public class PushRegistrationDroid : PushRegistrationBase
    {
        // handles live token refreshes
        TaskCompletionSource<string> registrationTcs;

        public PushRegistrationDroid(IConnectivity connectivity,
                                     IFeatureConfigService featureConfigService,
                                     IApiService apiService,
                                     IDialogService dialogService,
                                     ILogger logger,
                                     IDeviceManager deviceManager,
                                     ISettings settings) : base(connectivity,
                                                                featureConfigService,
                                                                apiService,
                                                                dialogService,
                                                                logger,
                                                                deviceManager,
                                                                settings)
        {
        }

        /// <summary>
        /// Empty or null tokens are dropped, so the wait continues. If no registration is waiting,
        /// the call has no effect.
        /// </summary>
        internal void TokenRefreshed(string token)
        {
            if (!string.IsNullOrEmpty(token))
            {
                this.registrationTcs?.TrySetResult(token);
            }
        }

        protected override async Task<Tuple<string, string>> RegisterOnPlatformService(CancellationToken ct)
        {
            // get a token if possible
            var tcs = new TaskCompletionSource<string>();

            // setup the discard requests
            ct.Register(() => tcs.TrySetCanceled());

            // Stored before the Firebase query starts, so a refresh that arrives while the query
            // is still running can already complete the wait.
            this.registrationTcs = tcs;

            try
            {
                // Errors are caught below and only logged. Registration then waits for
                // TokenRefreshed or cancellation instead of failing.
                var firebaseInstanceResult = (await FirebaseInstanceId.Instance.GetInstanceId()).JavaCast<IInstanceIdResult>();

                if (!string.IsNullOrEmpty(firebaseInstanceResult.Token))
                {
                    tcs.TrySetResult(firebaseInstanceResult.Token);
                }
                else
                {
                    // will trigger later via the token refresh override
                    this.Logger.Info("No FireBase token available yet. Waiting for platform service.");
                }
            }
            catch (Exception ex)
            {
                // will trigger later via the token refresh override
                this.Logger.Info($"No FireBase token available yet. Waiting for platform service. The following error occured during accessing: {ex.Message}");
            }

            // wait
            var token = await tcs.Task;

            // Blocks with no time limit unless cancelled. On cancellation the await throws
            // TaskCanceledException to the base class.
            return System.Tuple.Create(token, (string)null);
        }
    }
}
