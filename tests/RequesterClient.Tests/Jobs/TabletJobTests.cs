/*
 * Runs the app in the tablet idiom and checks its split layout: after a first login the main page
 * has a master pane and a detail pane, whose page name the screen listing shows. Selecting an
 * incident or the contacts tab swaps the detail pane while the master list stays visible. A
 * separate class, which takes no server fixture, checks that the login error's More info link
 * opens the network status page.
 */
using Xunit;

namespace RequesterClient.Tests.Jobs
{
    /// <summary>
    /// The tablet layout against the server stand-in: the main split page, its tabs and the detail
    /// pane (TabletNavigationService).
    /// </summary>
    [Collection("device")]
    public class TabletJobTests : IClassFixture<ServerFixture>
    {
        [Fact]
        public void FirstLoginReachesTheSplitPageAndAnIncidentsChatOpensInTheDetailPane()
        {
            // The tablet idiom makes the app use its split master and detail layout instead of the
            // phone pages.
            using var device = new Device(idiom: "tablet");
            var screen = LogInToMainPage(device);
            // Before any selection, the detail pane holds the incidents placeholder page.
            Assert.Contains("Pane \"detail IncidentsInitialPageView\"", screen);

            screen = device.WaitFor("Pump P-12 makes noise");
            device.Tap(screen, "#incidents_incident");
            screen = device.WaitFor("Pane \"detail IncidentPageView\"");
            Assert.Contains("Please send a video of the bearing housing.", screen);

            screen = device.Type(screen, "#chatScreen_message_input", "Sent from the tablet");
            device.Tap(screen, "#chatScreen_send_button");
            // Waiting for the sent text to appear as a chat entry confirms the message reached the
            // chat list.
            screen = device.WaitFor("\"Sent from the tablet\" #chats_chats_text");
            // The master pane stays beside the chat.
            Assert.Contains("#incidentListScreen_contactAnExpert_button", screen);

            device.Tap(screen, "#mainScreen_contacts_button");
            // Switching to the contacts tab replaces the detail pane with the contacts
            // placeholder.
            device.WaitFor("Pane \"detail ContactsInitialPageView\"");
        }

        [Fact]
        public void TheIncidentSearchOfTheTabletHeaderUnfoldsFromItsIcon()
        {
            using var device = new Device(idiom: "tablet");
            LogInToMainPage(device);
            var screen = device.WaitFor("Pump P-12 makes noise");

            screen = device.Tap(screen, "Image \"IconSearchBlack");
            // Once the search unfolds, the header no longer lists its Incidents title.
            Assert.DoesNotContain("Label \"Incidents\"", screen);
            // Types into the empty entry that the unfolded search shows, so the list filters to
            // nothing.
            device.Type(screen, "Entry \"\"", "no such incident");
            device.WaitFor("No incidents found.");
        }

        private static string LogInToMainPage(Device device)
        {
            device.LogInAsNewInstall("tech1@acme.test", "Tech123!");
            // The master pane's presence marks the split page as reached.
            return device.WaitFor("Pane \"master\"");
        }
    }

    /// <summary>
    /// The tablet's Login with no server: the network status that the error's "More info" opens.
    /// </summary>
    [Collection("device")]
    public class TabletStartTests
    {
        [Fact]
        public void MoreInfoOnTheLoginErrorOpensTheNetworkStatusAsAFullPage()
        {
            using var device = new Device(idiom: "tablet");
            var screen = device.WaitFor("#loginScreen_logIn_button");
            // Logs in at the login screen, where the app reports no internet connection.
            device.LogIn(screen, "tech1@acme.test", "Tech123!");

            screen = device.WaitFor("No internet connection.");
            device.Tap(screen, "\"More info\"");
            device.WaitFor("#networkstatus_refresh_button");

            // Back must leave the network status page and return to Login.
            device.Do("back");
            device.WaitFor("#loginScreen_logIn_button");
        }
    }
}
