using System;
using System.Collections.Generic;
using System.Linq;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using TeleService.Shared.Permissions;
using TeleService.Shared.Types;
using Xunit;

namespace RequesterClient.Tests.Jobs
{
    /// <summary>
    /// Incidents against the server stand-in: the incident list, status changes,
    /// creating an incident, its details and its participants. Each test works on incidents it
    /// creates itself; only the seed's incident #1 is read, never changed.
    /// </summary>
    [Collection("device")]
    public class IncidentJobTests : IClassFixture<ServerFixture>
    {
        [Fact]
        public void ANewIncidentNeedsATitleThenOpensItsChatAndStandsOnTopOfTheList()
        {
            // Each device starts with its own new data folder, so every login goes through the
            // EULA and the safety instructions.
            using var device = new Device();
            IncidentScreen.LogIn(device, "tech1@acme.test", "Tech123!");

            device.Do("tap #incidentListScreen_contactAnExpert_button");
            device.WaitFor("#incidentCreationScreen_submitIncident_button");
            device.Do("tap #incidentCreationScreen_submitIncident_button");
            // An empty title is rejected on the creation page before anything reaches the server.
            device.WaitFor("Title must not be empty.");

            var title = "Valve " + IncidentScreen.Unique();
            device.Do("type #incidentCreationScreen_incidentTitle_input " + title);
            device.Do("tap #incidentCreationScreen_submitIncident_button");
            // The closing quote after the title makes the header label end with the title, and the
            // automation id pins the match to the incident-number label.
            var screen = device.WaitFor($"{title}\" #incidentInfo_incidentNumber_text");
            Assert.Contains("#chatScreen_message_input", screen);

            IncidentScreen.BackToList(device);
            screen = device.WaitFor(title);
            // The first line carrying the incident-number id belongs to the topmost list item, so
            // finding the title there proves the new incident is listed first.
            Assert.Contains(title, screen.Split('\n').First(l => l.Contains("#incidentInfo_incidentNumber_text")));
        }

        [Fact]
        public void PullingRefreshesTheGroupedListSearchKeepsMatchesAndTheFilterOutlivesARestart()
        {
            using var technician = new Device();
            // This folder is kept apart so that a second Device built on it after the first is
            // disposed sees the same stored app state.
            var expertData = Paths.NewFolder("device");
            var title = "Drill " + IncidentScreen.Unique();
            using (var expert = new Device(expertData))
            {
                IncidentScreen.LogIn(expert, "expert@acme.test", "Expert123!");
                IncidentScreen.LogIn(technician, "tech1@acme.test", "Tech123!");
                IncidentScreen.Create(technician, title);
                IncidentScreen.OpenDetails(technician);
                // "pull" on the seed incident's element refreshes the expert's list, which is how
                // the technician's new incident appears there.
                expert.Do("pull " + Device.Number(expert.Do("show"), "Pump P-12 makes noise"));
                expert.WaitFor(title);

                // A title change reaches the expert only through a refresh of the list.
                technician.Do("tap #incidentDetailScreen_edit_button");
                technician.WaitFor("\"Done\" #incidentDetailScreen_edit_button");
                technician.Do($"type #incidentDetailScreen_incidentTitle_entry {title} wobbles");
                technician.Do("tap #incidentDetailScreen_edit_button");
                technician.WaitFor($"{title} wobbles\" #incidentInfo_incidentNumber_text");
                // The expert has not refreshed since the title change, so the old title must still
                // show.
                var screen = expert.Do("show");
                Assert.DoesNotContain("wobbles", screen);
                expert.Do("pull " + Device.Number(screen, title));
                screen = expert.WaitFor(title + " wobbles");
                // GroupOf reads the nearest group heading above each item: the new incident sorts
                // under "Today", the seed incident under some other heading.
                Assert.Equal("Today", IncidentScreen.GroupOf(screen, title));
                Assert.NotEqual("Today", IncidentScreen.GroupOf(screen, "Pump P-12 makes noise"));

                expert.Do("tap #mainScreen_search_button");
                expert.WaitFor("#incidentSearchScreen_search_entry");
                // The title is "Drill " (six characters) plus the six-character suffix, so
                // Substring(6) leaves only the suffix; for "Drill a1b2c3" the search text is
                // "a1b2c3", which the seed incident does not match.
                expert.Do("type #incidentSearchScreen_search_entry " + title.Substring(6));
                IncidentScreen.WaitUntilGone(expert, "Pump P-12 makes noise");
                Assert.Contains(title, expert.Do("show"));
                expert.Do("tap #incidentSearchScreen_searchBack_button");

                expert.WaitFor("Pump P-12 makes noise");
                expert.Do("tap #mainScreen_filter_button");
                screen = expert.WaitFor("#incidentListFilter_submit_button");
                // Keeps the filter's status buttons (submit and clear left out) and cuts each line
                // from its first to its last quote, so a line such as [7] Button "OPEN"
                // #incidentListFilter_x gives "OPEN" with its quotes; order matters to
                // Assert.Equal.
                Assert.Equal(new[] { "\"OPEN\"", "\"IN PROGRESS\"", "\"CLOSED\"" },
                    screen.Split('\n').Where(l => l.Contains("] Button \"") && l.Contains("#incidentListFilter_") && !l.Contains("_submit_") && !l.Contains("_clear_"))
                          .Select(l => l.Substring(l.IndexOf('"'), l.LastIndexOf('"') - l.IndexOf('"') + 1)));
                // With the OPEN filter applied, the seed incident must disappear and the new one
                // must stay.
                expert.Tap(screen, "\"OPEN\"");
                expert.Do("tap #incidentListFilter_submit_button");
                IncidentScreen.WaitUntilGone(expert, "Pump P-12 makes noise");
                Assert.Contains(title, expert.Do("show"));
            }

            // The first expert device was told to quit when its using block ended; this one
            // reopens the same data folder, so the filter must come back from storage.
            using var restarted = new Device(expertData);
            var again = restarted.WaitFor(title, 30);
            Assert.Contains("IconFilterActive", again);
            // Waiting two more seconds shows the seed incident does not turn up once the list has
            // loaded.
            Assert.DoesNotContain("Pump P-12 makes noise", restarted.Do("wait 2"));
        }

        [Fact]
        public void AnExpertAcceptsFromTheListClosesAndReopensInTheDetailsAndArchivesAfterConfirming()
        {
            using var device = new Device();
            IncidentScreen.LogIn(device, "expert@acme.test", "Expert123!");
            var title = "Press " + IncidentScreen.Unique();
            IncidentScreen.Create(device, title);
            IncidentScreen.BackToList(device);

            // The list's options sheet for the expert's own open incident offers closing and
            // archiving, besides the accept option tapped next.
            var screen = IncidentScreen.Options(device, device.WaitFor(title), title);
            Assert.Contains("#incidentListScreen_optionsClose_button", screen);
            Assert.Contains("#incidentListScreen_optionsArchive_button", screen);
            // Accepting from the list opens the incident's chat.
            device.Do("tap #incidentListScreen_optionsAccept_button");
            screen = device.WaitFor($"{title}\" #incidentInfo_incidentNumber_text");
            Assert.Contains("#chatScreen_message_input", screen);

            screen = IncidentScreen.OpenDetails(device);
            Assert.Contains("Label \"In progress\"", screen);
            // ChangeStatus returns the sheet as it was before the tap, so this checks that an
            // in-progress incident no longer offers Accept.
            screen = IncidentScreen.ChangeStatus(device, "#incidentListScreen_optionsClose_button");
            Assert.DoesNotContain("#incidentListScreen_optionsAccept_button", screen);
            device.WaitFor("Label \"Closed\"");
            IncidentScreen.ChangeStatus(device, "#incidentListScreen_optionsReopen_button");
            device.WaitFor("Label \"Open\"");

            // The first back goes from the details to the chat, the second from the chat to the
            // list.
            device.Do("back");
            device.WaitFor("#chatScreen_message_input");
            device.Do("back");
            screen = IncidentScreen.Options(device, device.WaitFor("Tab \"Incidents\""), title);
            device.Do("tap #incidentListScreen_optionsArchive_button");
            screen = device.WaitFor("Do you really want to archive this incident?");
            // Archiving only happens after the confirmation dialog's OK, after which the incident
            // leaves the list.
            device.Tap(screen, "Button \"OK\"");
            IncidentScreen.WaitUntilGone(device, title);
        }

        [Fact]
        public void TheCreatorEditsTitleAndDescriptionAndAnAddedParticipantLeaves()
        {
            using var expert = new Device();
            IncidentScreen.LogIn(expert, "expert@acme.test", "Expert123!");
            var title = "Mixer " + IncidentScreen.Unique();
            IncidentScreen.Create(expert, title);
            IncidentScreen.OpenDetails(expert);

            // The edit button toggles: its label turns to "Done" while the fields are editable,
            // and tapping it again saves.
            expert.Do("tap #incidentDetailScreen_edit_button");
            expert.WaitFor("\"Done\" #incidentDetailScreen_edit_button");
            expert.Do($"type #incidentDetailScreen_incidentTitle_entry {title} hums");
            expert.Do("type #incidentDetailScreen_incidentDescription_entry Hums when it starts.");
            expert.Do("tap #incidentDetailScreen_edit_button");
            var screen = expert.WaitFor($"{title} hums\" #incidentInfo_incidentNumber_text");
            Assert.Contains("\"Hums when it starts.\" #incidentDetailScreen_incidentDescription_entry", screen);

            // Participants are added while the incident is in progress.
            IncidentScreen.ChangeStatus(expert, "#incidentListScreen_optionsAccept_button");
            screen = expert.WaitFor("Label \"In progress\"");
            IncidentScreen.AddParticipant(expert, IncidentScreen.OpenParticipants(expert), "Tom");

            using var technician = new Device();
            IncidentScreen.LogIn(technician, "tech1@acme.test", "Tech123!");
            screen = technician.WaitFor(title + " hums");
            // ItemOf finds the list item above the first line holding the title; that line is the
            // edited title, because the original title is its prefix.
            technician.Do("tap " + IncidentScreen.ItemOf(screen, title));
            technician.WaitFor("#chatScreen_message_input");
            IncidentScreen.OpenDetails(technician);
            // Leaving needs the confirmation, after which the app returns to the list and the
            // incident is no longer there for this user.
            technician.Do("tap #incidentDetailScreen_leave_button");
            screen = technician.WaitFor("Do you really want to leave this incident?");
            technician.Tap(screen, "Button \"Leave incident\"");
            technician.WaitFor("Tab \"Incidents\"");
            IncidentScreen.WaitUntilGone(technician, title);
        }

        [Fact]
        public void TheOwnerAddsAndRemovesAParticipantAndHandsTheIncidentOver()
        {
            using var device = new Device();
            IncidentScreen.LogIn(device, "expert@acme.test", "Expert123!");
            var title = "Lift " + IncidentScreen.Unique();
            IncidentScreen.Create(device, title);
            IncidentScreen.OpenDetails(device);
            IncidentScreen.ChangeStatus(device, "#incidentListScreen_optionsAccept_button");
            device.WaitFor("Label \"In progress\"");

            var screen = IncidentScreen.AddParticipant(device, IncidentScreen.OpenParticipants(device), "Tina");
            // A freshly added participant is listed under the "Participants" group heading.
            Assert.Equal("Participants", IncidentScreen.GroupOf(screen, "Tina Twotenants"));
            IncidentScreen.ParticipantOptions(device, screen, "Tina Twotenants");
            device.Do("tap #participantListScreen_optionsRemove_button");
            // The removal is confirmed once the dialog with its Cancel button shows.
            device.Tap(device.WaitFor("Cancel"), "Button \"Remove participant\"");
            IncidentScreen.WaitUntilGone(device, "Tina Twotenants");

            // The participants page is still open after the removal, so its current screen serves
            // as the starting screen for adding Tom.
            screen = IncidentScreen.AddParticipant(device, device.Do("show"), "Tom");
            IncidentScreen.ParticipantOptions(device, screen, "Tom Technician");
            device.Do("tap #participantListScreen_optionsHandover_button");
            device.Tap(device.WaitFor("Cancel"), "Button \"Hand over incident\"");
            // Seeing an Owner group is not enough; the loop polls for up to twenty seconds until
            // Tom's nearest heading above him is Owner.
            screen = device.WaitFor("Group \"Owner\"");
            for (var i = 0; i < 20 && IncidentScreen.GroupOf(screen, "Tom Technician") != "Owner"; i++)
            {
                screen = device.Do("wait 1");
            }

            Assert.Equal("Owner", IncidentScreen.GroupOf(screen, "Tom Technician"));
        }

        [Fact]
        public void AnExpertMayMoveEveryIncidentOnButATechnicianOnlyTheOnesHeCreated()
        {
            // Only the expert has ArchiveIncidents among these first two accounts, which is what
            // puts Archive into its offers.
            var expert = Account(UserType.Expert, Permission.ArchiveIncidents);
            var technician = Account(UserType.Technician, Permission.None);
            var byTechnician = new Incident { Creator = technician.Id };

            // Assert.Equal compares sequences in order, so the order the transitions are offered
            // in is part of what is tested.
            Assert.Equal(new[] { IncidentTransition.Accept, IncidentTransition.Close, IncidentTransition.Archive }, Offered(byTechnician, IncidentStatus.Open, expert));
            Assert.Equal(new[] { IncidentTransition.Close, IncidentTransition.Archive }, Offered(byTechnician, IncidentStatus.InProgress, expert));
            Assert.Equal(new[] { IncidentTransition.Reopen, IncidentTransition.Archive }, Offered(byTechnician, IncidentStatus.Closed, expert));

            Assert.Equal(new[] { IncidentTransition.Close }, Offered(byTechnician, IncidentStatus.Open, technician));
            Assert.Equal(new[] { IncidentTransition.Reopen }, Offered(byTechnician, IncidentStatus.Closed, technician));
            // A technician, even with the archive permission, is offered nothing on an incident
            // another user created.
            Assert.Empty(Offered(new Incident { Creator = expert.Id }, IncidentStatus.Open, Account(UserType.Technician, Permission.ArchiveIncidents)));
            // An admin is offered nothing here, even with the archive permission.
            Assert.Empty(Offered(byTechnician, IncidentStatus.Open, Account(UserType.Admin, Permission.ArchiveIncidents)));
        }

        private static AccountModel Account(UserType userType, Permission permission) =>
            new AccountModel { Id = Guid.NewGuid(), UserType = userType, Permissions = PermissionsHelper.SplitPermissionEnum(permission) };

        /// <summary>
        /// Sets the status on the incident passed in, so one incident serves every assertion with a
        /// new status each call; ToList takes the offered elements before the next call changes the
        /// status again.
        /// </summary>
        private static IEnumerable<IncidentTransition> Offered(Incident incident, IncidentStatus status, AccountModel account)
        {
            incident.Status = status;
            return incident.GetPossibleIncidentStatusTransitions(account).Values.Select(v => v.Element).ToList();
        }
    }

    internal static class IncidentScreen
    {
        /// <summary>
        /// The first six hex digits of a new Guid, e.g. "3f9a1c"; short enough to fit in a title,
        /// random enough to keep titles apart on a shared server.
        /// </summary>
        public static string Unique() => Guid.NewGuid().ToString("N").Substring(0, 6);

        /// <summary>Logs in as a new install (EULA, safety instructions) and waits for the incident list.</summary>
        public static string LogIn(Device device, string email, string password)
        {
            device.LogInAsNewInstall(email, password);
            // The seed incident is in every tested account's list, so its appearance signals that
            // the list has loaded; logins get thirty seconds.
            return device.WaitFor("Pump P-12 makes noise", 30);
        }

        /// <summary>Creates an incident from the list and returns its chat, once its header shows the title.</summary>
        public static string Create(Device device, string title)
        {
            device.Do("tap #incidentListScreen_contactAnExpert_button");
            device.WaitFor("#incidentCreationScreen_incidentTitle_input");
            device.Do("type #incidentCreationScreen_incidentTitle_input " + title);
            device.Do("tap #incidentCreationScreen_submitIncident_button");
            // Returns once the chat header of the created incident shows, using the same header
            // match as the tests.
            return device.WaitFor($"{title}\" #incidentInfo_incidentNumber_text");
        }

        /// <summary>From the chat of a new incident back to the list, over the creation page if it is still beneath.</summary>
        public static void BackToList(Device device)
        {
            var screen = device.Do("back");
            for (var i = 0; i < 20 && !screen.Contains("Tab \"Incidents\""); i++)
            {
                // The creation page can still show after a back, so each round either goes back
                // once more or waits one second, for at most twenty rounds.
                screen = device.Do(screen.Contains("#incidentCreationScreen_submitIncident_button") ? "back" : "wait 1");
            }

            Assert.Contains("Tab \"Incidents\"", screen);
        }

        public static string OpenDetails(Device device)
        {
            device.Do("tap #chatScreen_incidentInfo_incident");
            // Tapping the incident header in the chat opens the details page, recognised by its
            // status button.
            return device.WaitFor("#incidentDetailScreen_status_button");
        }

        public static string OpenParticipants(Device device)
        {
            device.Do("tap #incidentDetailScreen_participants_button");
            return device.WaitFor("#participants_participant");
        }

        /// <summary>Picks an option in the details page's status sheet; returns the sheet as it was offered.</summary>
        public static string ChangeStatus(Device device, string option)
        {
            device.Do("tap #incidentDetailScreen_status_button");
            // Waiting for the option itself makes sure the sheet has opened before the tap.
            var sheet = device.WaitFor(option);
            device.Do("tap " + option);
            return sheet;
        }

        /// <summary>Searches the name on the add page, adds its match and returns to the participants.</summary>
        public static string AddParticipant(Device device, string participants, string name)
        {
            device.Do("tap #incidentParticipants_plus_button");
            device.WaitFor("#addContactsScreen_search_entry");
            device.Do("type #addContactsScreen_search_entry " + name);
            device.WaitFor("#addContacts_addContact_button");
            device.Do("tap #addContacts_addContact_button");
            // The add succeeds only once the confirmation shows; OK dismisses it, and back leaves
            // the add page for the participant list.
            device.Tap(device.WaitFor("The participant has been added."), "Button \"OK\"");
            device.Do("back");
            return device.WaitFor("#incidentParticipants_plus_button");
        }

        /// <summary>Opens the options sheet of an incident in the list.</summary>
        public static string Options(Device device, string screen, string title)
        {
            device.Do("tap " + ButtonOf(screen, title, "#incidents_option_button"));
            return device.WaitFor("CHOOSE AN OPTION");
        }

        public static string ParticipantOptions(Device device, string screen, string name)
        {
            device.Do("tap " + ButtonOf(screen, name, "#participant_option_button"));
            return device.WaitFor("CHOOSE AN OPTION");
        }

        /// <summary>The number of the list item whose rows hold the text.</summary>
        public static string ItemOf(string screen, string text)
        {
            // Searches up from the first line holding the text to the nearest line marked as an
            // Item and returns that line's number; for "[12] Item" above "[13] Label \"Drill x\""
            // the answer is "12". When no line holds the text, FindIndex gives -1, Take(0) is
            // empty and Last throws.
            var lines = screen.Split('\n');
            var at = Array.FindIndex(lines, l => l.Contains(text));
            return Device.Number(lines.Take(at + 1).Last(l => l.Contains("] Item ")), "] Item ");
        }

        /// <summary>The title of the group the text is listed under.</summary>
        public static string GroupOf(string screen, string text)
        {
            var lines = screen.Split('\n');
            var at = Array.FindIndex(lines, l => l.Contains(text));
            // The heading is the nearest Group line at or above the text's line.
            var group = lines.Take(at + 1).Last(l => l.Contains("] Group \""));
            // Seven is the length of Group followed by a space and quote, so the substring runs to
            // the next quote; for [3] Group "Today" this gives Today.
            var start = group.IndexOf("Group \"") + 7;
            return group.Substring(start, group.IndexOf('"', start) - start);
        }

        public static void WaitUntilGone(Device device, string text)
        {
            var screen = device.Do("show");
            // Polls for at most about twenty seconds, one "wait 1" per round, then asserts the
            // text has gone.
            for (var i = 0; i < 20 && screen.Contains(text); i++)
            {
                screen = device.Do("wait 1");
            }

            Assert.DoesNotContain(text, screen);
        }

        private static string ButtonOf(string screen, string text, string automationId)
        {
            var lines = screen.Split('\n');
            var at = Array.FindIndex(lines, l => l.Contains(text));
            // Searches down from the text's line, that line included, to the first line with the
            // automation id, so it finds the button of that row or of a later one. When no line
            // holds the text, FindIndex gives -1 and Skip(-1) starts the search at the top of the
            // screen.
            return Device.Number(lines.Skip(at).First(l => l.Contains(automationId)), automationId);
        }
    }
}
