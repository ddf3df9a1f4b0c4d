using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using GalaSoft.MvvmLight.Ioc;

using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Forms.Pages;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.Logger.EventTracking;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core;
using SelmeVex.TeleService.RequesterClient.Core.Enums;
using GalaSoft.MvvmLight.Messaging;
using SelmeVex.TeleService.RequesterClient.Core.Messages;
using SelmeVex.TeleService.RequesterClient.Core.Common.Exception;

[assembly: XamlCompilation(XamlCompilationOptions.Compile)]
namespace SelmeVex.TeleService.RequesterClient.Forms
{
    /// <summary>
    /// Application class. Entry point of Application.
    /// </summary>
    public partial class App : Application
    {
        private const string LocatorResourceKey = "Locator";

        private readonly FormsAppSetup appSetup;

        public static bool IsInForeground { get; private set; }

        public static void SetIsInForeground(bool isInForeground, bool sendMessage = false)
        {
            Core.Logger.LoggerExtensions.Debug(SimpleIoc.Default.GetInstance<ILogger>(), string.Format("[App] {0}={1}", nameof(IsInForeground), isInForeground));

            // Repeated calls with the same state return here, so a duplicate sleep or resume sends
            // no second message. The log line above still records every call.
            if (App.IsInForeground == isInForeground)
            {
                return;
            }

            App.IsInForeground = isInForeground;

            if (!sendMessage)
            {
                return;
            }

            if (isInForeground)
            {
                Messenger.Default.Send(new AppDidEnterForegroundMessage());
            }
            else
            {
                Messenger.Default.Send(new AppDidEnterBackgroundMessage());
            }
        }

        private static void UpdateIsInForeground(bool isInForeground, bool sendMessage)
        {
            // This is not accurate on UWP.
            if (Device.RuntimePlatform != Device.UWP)
            {
                SetIsInForeground(isInForeground, sendMessage);
            }
        }

        public App(FormsAppSetup appSetup)
        {
            InitializeComponent();

            this.appSetup = appSetup;

            // Weak event callbacks are dispatched on the UI thread from here on, so this must be
            // set before any weak event can fire.
            Core.Utils.WeakEventManager.MainThreadInvoker = action => Device.BeginInvokeOnMainThread(action);

            // Locator needs an instance of the App Resource Dictionary.
            this.Resources.Add(LocatorResourceKey, appSetup.Locator);

            // Initial Page is always Loading Page. Once App is connected or invalid, Initial Page will be changed.
            MainPage = new LoadingPage();
        }

        /// <summary>
        /// Is called when the Application completely starts on the device.
        /// </summary>
        protected override async void OnStart()
        {
            try
            {
                AppInitializationResult appInitializationResult = await appSetup.BackgroundInitializeAndConnect();

                switch (appInitializationResult)
                {
                    case AppInitializationResult.Success:
                        await SimpleIoc.Default.GetInstance<INavigationServiceAsync>().NavigateTo(NavigationTarget.MainPage);
                        break;
                    case AppInitializationResult.Unauthorized:
                        await SimpleIoc.Default.GetInstance<INavigationServiceAsync>().NavigateTo(NavigationTarget.LoginPage);
                        break;
                    case AppInitializationResult.Error:
                        await appSetup.DoCleanup();
                        break;
                }
            }
            catch (AppUpdateRequiredException)
            {
                // When an update is required, the header styling, the foreground flag and the
                // start-up time event are all skipped, and the global stopwatch is never stopped
                // here.
                return;
            }

            // MainPage is only a NavigationPage after navigation has replaced the LoadingPage.
            // After Error, or a result not handled above, no bar color is set. Android is never
            // styled here.
            if (MainPage is Pages.Common.NavigationPage navigationPage)
            {
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        navigationPage.BarTextColor = ColorResources.DefaultHeaderTextColor;
                        break;
                    case Device.UWP:
                        navigationPage.BarBackgroundColor = ColorResources.DefaultHeaderBackground;
                        break;
                }
            }

            // At start only the flag is set and no foreground message is sent. On UWP even the
            // flag stays unchanged.
            UpdateIsInForeground(true, false);

            GlobalStopwatch.Instance.Stop();
            // ElapsedMilliseconds / 1000 is integer division, so the time is truncated to whole
            // seconds before being bucketed; for example, 4999 ms is reported as 4.
            appSetup.Logger.LogEvent(EventType.AppStartElapsedTime, MetricsType.Loading, TrackingHelper.GetTimeIntervalForMetrics(GlobalStopwatch.Instance.ElapsedMilliseconds / 1000, 5, 20, "s"));
        }

        /// <summary>
        /// Is called when the Application moves from the foreground to the background.
        /// </summary>
        protected override void OnSleep()
        {
            UpdateIsInForeground(false, true);
        }

        /// <summary>
        /// Is called when the Application moves from the background to the foreground.
        /// </summary>
        protected override void OnResume()
        {
            UpdateIsInForeground(true, true);
        }
    }
}
