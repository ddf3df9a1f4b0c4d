using System;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using Plugin.Settings.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Conference;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Settings;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.MainPage;
using Xunit;

namespace RequesterClient.Tests.Jobs
{
    /// <summary>
    /// Starting, logging in, the EULA, the safety instructions and the main screen against the server stand-in, each as a new user of a fresh install;
    /// then the main screen's start when it fails.
    /// </summary>
    [Collection("device")]
    public class LoginJobTests : IClassFixture<ServerFixture>
    {
        [Fact]
        public void FirstLoginGoesThroughEulaAndSafetyToTheMainScreenAndARestartKeepsTheSession()
        {
            // Declared outside the using block so that the second Device can open the same data
            // folder once the first process has quit in Dispose.
            string dataFolder;
            using (var device = new Device())
            {
                dataFolder = device.DataFolder;
                var screen = device.LogIn(device.StartToLogin(), "tech1@acme.test", "Tech123!");

                screen = device.WaitFor("#EulaScreen_continue_button");
                // The continue button prints as disabled until the accept switch is tapped; this
                // checks the screen line before that tap.
                Assert.Contains("CONTINUE\" #EulaScreen_continue_button (disabled)", screen);
                screen = device.Tap(screen, "#EulaScreen_accept_switch");
                device.Tap(screen, "#EulaScreen_continue_button");

                screen = device.WaitFor("#safetyInstructionScreen_accept_button");
                device.Tap(screen, "#safetyInstructionScreen_accept_button");

                // WaitFor sends "wait 1" up to 20 times, so a slow move to the main screen still
                // passes.
                screen = device.WaitFor("Tab \"Incidents\"");
                Assert.Contains("Tab \"Contacts\"", screen);
                Assert.Contains("Label \"SelmeVex Remote\" #mainScreen_header_title", screen);
                device.WaitFor("Pump P-12 makes noise");
                // Device.Log gathers what the app writes to standard error, so this checks
                // signalling from the app's log rather than from the screen.
                Assert.Contains("IsSignallingConnected:True", device.Log.ToString());
            }

            using var restarted = new Device(dataFolder);
            // The restarted app gets 30 seconds because it starts a new process and then loads the
            // list from the server.
            var again = restarted.WaitFor("Pump P-12 makes noise", 30);
            // If no Login page shows, the session stored in the data folder survived the restart.
            Assert.DoesNotContain("LoginPage", again);
        }

        [Fact]
        public void AWrongPasswordIsRefused()
        {
            using var device = new Device();
            device.LogIn(device.StartToLogin(), "tech1@acme.test", "not-the-password");

            device.WaitFor("The email address or password is incorrect.");
        }

        [Fact]
        public void AUserOfTwoTenantsPicksOne()
        {
            using var device = new Device();
            device.LogIn(device.StartToLogin(), "tech2@acme.test", "Tech123!");

            // Only a user with two tenants is asked to choose, and the list shows both names.
            var screen = device.WaitFor("CHOOSE AN OPTION");
            Assert.Contains("Acme Service", screen);
            // The tenant's list item is the element right before its label.
            device.Do("tap " + (int.Parse(Device.Number(screen, "Globex Field")) - 1));

            // After a tenant is picked, login goes on to the EULA as usual.
            device.WaitFor("#EulaScreen_accept_switch");
        }

        [Fact]
        public void AnAdminAccountIsRefused()
        {
            using var device = new Device();
            device.LogIn(device.StartToLogin(), "admin@acme.test", "Admin123!");

            device.WaitFor("You do not have access to this content.");
        }

        [Fact]
        public async Task AFailedStartOfTheMainScreenEndsAndTheNextStartRunsAgain()
        {
            AccountModel cached = null;
            // The lambda captures cached, so setting it before the second start changes what
            // GetCachedAccountModel returns. Every other member answers with Fake's default.
            var accounts = Fake.Of<IAccountManager>((name, args) => name == nameof(IAccountManager.GetCachedAccountModel) ? Task.FromResult(cached) : null);
            // Returns a fake config, so reading its members gives defaults instead of null.
            var features = Fake.Of<IFeatureConfigService>((name, args) => name == "get_FeatureConfig" ? Fake.Of<IFeatureConfig>() : null);
            var main = new MainViewModel(Fake.Of<IDataManager>(), Fake.Of<INavigationServiceAsync>(), Fake.Of<ILogger>(), Fake.Of<IDialogService>(), accounts,
                Fake.Of<INotificationManager>(), Fake.Of<IConnectivity>(), Fake.Of<IDeviceManager>(), Fake.Of<IStatusManager>(), features, Fake.Of<IAppInfo>(),
                Fake.Of<INetworkManager>(), Fake.Of<ISignalling>(), Fake.Of<ISettings>(), Fake.Of<IUISettings>(), Fake.Of<IRealmManager>(),
                Fake.Of<IPushRegistration>(), new Messenger(), Fake.Of<IGroupCallManager>());

            // With no cached account the start throws.
            await Assert.ThrowsAsync<NullReferenceException>(() => main.Initialize());

            cached = new AccountModel { Id = Guid.NewGuid() };
            var again = main.Initialize();
            // Racing against a five-second delay makes a second start that never finishes fail the
            // assertion instead of hanging the test.
            Assert.Same(again, await Task.WhenAny(again, Task.Delay(5000)));
            await again;
            // The second run reads the account that was set after the failure.
            Assert.Same(cached, main.AccountModel);
        }
    }
}
