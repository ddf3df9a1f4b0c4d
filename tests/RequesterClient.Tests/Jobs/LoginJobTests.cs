using Xunit;

namespace RequesterClient.Tests.Jobs
{
    /// <summary>
    /// Starting, logging in, the EULA, the safety instructions and the main screen against the server stand-in, each as a new user of a fresh install.
    /// </summary>
    [Collection("device")]
    public class LoginJobTests : IClassFixture<ServerFixture>
    {
        [Fact]
        public void FirstLoginGoesThroughEulaAndSafetyToTheMainScreenAndARestartKeepsTheSession()
        {
            // Kept after the first device is disposed so the restart below reuses the same
            // install's data.
            string dataFolder;
            using (var device = new Device())
            {
                dataFolder = device.DataFolder;
                var screen = device.LogIn(device.StartToLogin(), "tech1@acme.test", "Tech123!");

                screen = device.WaitFor("#EulaScreen_continue_button");
                // Continue stays disabled until the EULA switch is accepted.
                Assert.Contains("CONTINUE\" #EulaScreen_continue_button (disabled)", screen);
                screen = device.Tap(screen, "#EulaScreen_accept_switch");
                device.Tap(screen, "#EulaScreen_continue_button");

                screen = device.WaitFor("#safetyInstructionScreen_accept_button");
                device.Tap(screen, "#safetyInstructionScreen_accept_button");

                screen = device.WaitFor("Tab \"Incidents\"");
                Assert.Contains("Tab \"Contacts\"", screen);
                Assert.Contains("Label \"SelmeVex Remote\" #mainScreen_header_title", screen);
                device.WaitFor("Pump P-12 makes noise");
                // The main screen alone does not prove the signalling hub is connected, so the log
                // is checked too.
                Assert.Contains("IsSignallingConnected:True", device.Log.ToString());
            }

            // Starting on the same data folder must restore the stored session: the incident list
            // shows without the login page.
            using var restarted = new Device(dataFolder);
            var again = restarted.WaitFor("Pump P-12 makes noise", 30);
            // The restart may show the incident list only after LoginPage has briefly appeared,
            // but LoginPage must be gone from the screen it settles on.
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

            var screen = device.WaitFor("CHOOSE AN OPTION");
            Assert.Contains("Acme Service", screen);
            // The tenant's list item is the element right before its label.
            device.Do("tap " + (int.Parse(Device.Number(screen, "Globex Field")) - 1));

            device.WaitFor("#EulaScreen_accept_switch");
        }

        [Fact]
        public void AnAdminAccountIsRefused()
        {
            using var device = new Device();
            device.LogIn(device.StartToLogin(), "admin@acme.test", "Admin123!");

            device.WaitFor("You do not have access to this content.");
        }
    }
}
