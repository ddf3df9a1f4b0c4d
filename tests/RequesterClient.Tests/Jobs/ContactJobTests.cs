/*
 * Tests contacts at two levels: job tests that drive the app against a server fixture, and rules
 * tests that run the view models against fakes. In the job tests each screen is a text dump.
 * Elements are found in it by quoted text or by `#id`, and `Device.Number` turns an element into
 * the number that raw commands such as "tap", "pull" and "done" take. `ContactScreen` holds the
 * steps the job tests share. In the rules tests, `Tap` stores the wanted sheet entry in the static
 * `Choice`, and the fake dialog service reads it back when the view model shows its action sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using Remote.Sdk.Models;
using Contact = SelmeVex.TeleService.RequesterClient.Core.Model.Contacts.Contact;
using SelmeVex.TeleService.RequesterClient.Core;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Model.Contacts;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Contacts;
using TeleService.Shared.ApiModel;
using TeleService.Shared.Types;
using Xunit;

namespace RequesterClient.Tests.Jobs
{
    /// <summary>
    /// Contacts against the server stand-in: the contacts tab, finding and adding a contact, a
    /// contact's profile. Each test logs in a user whose contacts no other test of this class changes
    /// in a way it checks.
    /// </summary>
    [Collection("device")]
    public class ContactJobTests : IClassFixture<ServerFixture>
    {
        [Fact]
        public void AFavouriteMovesToTheFavouritesAndStaysThereAfterARefreshAndARestart()
        {
            // Declared outside the using block so the restarted device can reuse the storage of
            // the first device after that device is disposed.
            string dataFolder;
            using (var device = new Device())
            {
                dataFolder = device.DataFolder;
                // Checks the starting state first, so the later Favorites asserts prove a move
                // rather than a state that already held.
                var screen = ContactScreen.OpenContacts(device, "expert@acme.test", "Expert123!");
                Assert.Equal("All contacts", ContactScreen.GroupOf(screen, "Tom Technician"));

                // The remove entry must be on the sheet for this expert login before the favourite
                // entry is tapped.
                screen = ContactScreen.Options(device, screen, "Tom Technician");
                Assert.Contains("#contactListScreen_optionsRemove_button", screen);
                device.Tap(screen, "#contactListScreen_optionsFavorite_button");
                // Waits for the group header and not the name, because the name is already on
                // screen before the move.
                screen = device.WaitFor("Group \"Favorites\"");
                Assert.Equal("Favorites", ContactScreen.GroupOf(screen, "Tom Technician"));

                // "pull" on the number of Tom's element refreshes the list, and "wait 2" returns
                // the dump taken after the reload had time to finish.
                device.Do("pull " + Device.Number(screen, "Tom Technician"));
                screen = device.Do("wait 2");
                Assert.Equal("Favorites", ContactScreen.GroupOf(screen, "Tom Technician"));
            }

            // The restarted device gets no login step, so reaching the contacts tab within the 30
            // passed to `WaitFor` shows that the saved session and contacts came back from the
            // data folder.
            using var restarted = new Device(dataFolder);
            var again = restarted.WaitFor("Tab \"Contacts\"", 30);
            restarted.Tap(again, "Tab \"Contacts\"");
            again = restarted.WaitFor("Tom Technician");
            Assert.Equal("Favorites", ContactScreen.GroupOf(again, "Tom Technician"));
        }

        [Fact]
        public void AnExpertRemovesAContactAndItStaysRemovedAfterARefresh()
        {
            using var device = new Device();
            var screen = ContactScreen.OpenContacts(device, "expert@acme.test", "Expert123!");
            // `Add` waits only for "Tina" on the list, so the full name is asserted separately.
            screen = ContactScreen.Add(device, screen, "Tina");
            Assert.Contains("Tina Twotenants", screen);

            screen = ContactScreen.Options(device, screen, "Tina Twotenants");
            screen = device.Tap(screen, "#contactListScreen_optionsRemove_button");
            // "Cancel" shows that the confirmation dialog is up before its remove button is
            // tapped.
            screen = device.WaitFor("Cancel");
            device.Tap(screen, "Button \"Remove contact\"");
            // Waiting for Tom shows the list is back, and only then can Tina's absence be checked.
            screen = device.WaitFor("Tom Technician");
            Assert.DoesNotContain("Tina Twotenants", screen);

            device.Do("pull " + Device.Number(screen, "Tom Technician"));
            Assert.DoesNotContain("Tina Twotenants", device.Do("wait 2"));
        }

        [Fact]
        public void ASearchFindsAColleagueAndAddingThemConfirmsAndListsThem()
        {
            using var device = new Device();
            var screen = ContactScreen.OpenContacts(device, "tech1@acme.test", "Tech123!");
            screen = device.Tap(screen, "#mainScreen_addContacts_button");
            screen = device.WaitFor("#addContactsScreen_search_entry");
            // A single letter gives a broad search, and "done" on the entry's number submits it.
            device.Type(screen, "#addContactsScreen_search_entry", "e");
            device.Do("done " + Device.Number(screen, "#addContactsScreen_search_entry"));

            screen = device.WaitFor("Tina Twotenants");
            Assert.Contains("Erika Expert", screen);
            // Someone who already is a contact has no add button.
            Assert.DoesNotContain("#addContacts_addContact_button", ContactScreen.Row(screen, "Erika Expert"));

            // `ButtonOf` takes the add button inside Tina's row, because other results may show
            // add buttons too.
            device.Do("tap " + ContactScreen.ButtonOf(screen, "Tina Twotenants", "#addContacts_addContact_button"));
            screen = device.WaitFor("The contact has been added.");
            device.Tap(screen, "Button \"OK\"");
            // Back returns to the contact list, where a newly added contact is listed outside the
            // favourites.
            device.Do("back");

            screen = device.WaitFor("Tina Twotenants");
            Assert.Equal("All contacts", ContactScreen.GroupOf(screen, "Tina Twotenants"));
        }

        [Fact]
        public void AContactsProfileShowsSharedIncidentsDetailsFavouriteAndCreatesAnIncidentWithThem()
        {
            using var device = new Device();
            var screen = ContactScreen.OpenContacts(device, "tech1@acme.test", "Tech123!");
            // Records the starting group, so the last assert checks that favouriting changed it
            // without assuming which group that was.
            var groupBefore = ContactScreen.GroupOf(screen, "Erika Expert");

            // Taps the element numbered one below the name's number, which is the element listed
            // just before the name text in the dump.
            device.Do("tap " + (int.Parse(Device.Number(screen, "Erika Expert")) - 1));
            // The profile lists an incident shared with this contact by its title.
            screen = device.WaitFor("Pump P-12 makes noise");
            Assert.Contains("#contactProfileScreen_newIncident_button", screen);

            device.Tap(screen, "#contactProfileScreen_contactDetails_button");
            screen = device.WaitFor("expert@acme.test");
            // In the dump a text appears as its quoted value followed by its id, so value and id
            // are matched together.
            Assert.Contains("\"Acme\" #contactDetailsScreen_companyName_text", screen);
            Assert.Contains("\"+49 30 1000001\" #contactDetailsScreen_phoneNumber_text", screen);
            screen = device.Tap(screen, "#contactDetailsScreen_back_button");

            // `Tap` returns the screen after the tap, and that screen is then used to find the
            // new-incident button.
            screen = device.Tap(device.WaitFor("#contactProfileScreen_addFavourite_button"), "#contactProfileScreen_addFavourite_button");
            device.Tap(screen, "#contactProfileScreen_newIncident_button");
            screen = device.WaitFor("#incidentCreationScreen_incidentTitle_input");
            // Six hex characters from a new GUID make the title unique for each run, so waiting
            // for it later finds this incident and not one left from an earlier run.
            var title = "Valve " + Guid.NewGuid().ToString("N").Substring(0, 6) + " leaks";
            device.Type(screen, "#incidentCreationScreen_incidentTitle_input", title);
            device.Tap(screen, "#incidentCreationScreen_submitIncident_button");
            screen = device.WaitFor("#chatScreen_message_input");
            // The incident is created with the profile's contact as receiver.
            Assert.Contains("\"Erika Expert\" #incidentInfo_receiver_text", screen);

            // Back from the new incident's chat is the profile, which lists it as shared.
            device.Tap(screen, "#chatScreen_back_button");
            screen = device.WaitFor(title);
            Assert.Contains("#contactProfileScreen_newIncident_button", screen);

            device.Tap(screen, "#contactProfileScreen_back_button");
            screen = device.WaitFor("Erika Expert");
            // The favourite tap on the profile moved the contact to the other group.
            Assert.NotEqual(groupBefore, ContactScreen.GroupOf(screen, "Erika Expert"));
        }
    }

    /// <summary>
    /// The rules that browsing, finding and adding contacts rest on, on the view models with stand-ins for their services: search
    /// paging, favourite grouping, who is offered to remove a contact.
    /// </summary>
    public class ContactRulesTests
    {
        [Fact]
        public void TheSearchLoadsPageAfterPageUntilAPageComesBackEmpty()
        {
            // Records the page argument of each search call to the API, in call order.
            var requestedPages = new List<int>();
            // 30 profiles with last names "01" to "30", so both order and completeness can be
            // checked.
            var profiles = Enumerable.Range(1, 30).Select(i => new UserProfile { Id = Guid.NewGuid(), FirstName = "User", LastName = i.ToString("00") }).ToList();
            var api = Fake.Of<IApiService>((name, args) =>
            {
                if (name != nameof(IApiService.SearchProfiles))
                {
                    return null;
                }

                // Page is 1-based. With count 25, page 1 skips 0 and takes 25, page 2 skips 25 and
                // takes the last 5, and page 3 skips 50 and returns an empty list.
                int page = (int)args[1], count = (int)args[2];
                requestedPages.Add(page);
                return Task.FromResult(new PagedModel<UserProfile>(profiles.Skip((page - 1) * count).Take(count).ToList(), (ulong)profiles.Count, (ushort)page, (ushort)count));
            });
            // An empty contact cache means none of the found profiles counts as an existing
            // contact.
            var viewModel = new AddContactsViewModel(
                Fake.Of<IDataManager>((name, args) => name == nameof(IDataManager.GetCachedContacts) ? Task.FromResult<IList<Contact>>(new List<Contact>()) : null),
                Fake.Of<INavigationServiceAsync>(), Fake.Of<ILogger>(), Fake.Of<IDialogService>(), Fake.Of<IDeviceManager>(),
                Fake.Of<INotificationManager>(), Fake.Connected(), api, Fake.Of<IAccountManager>(), Fake.Of<IFeatureConfigService>(),
                Fake.Of<IRealmManager>(), new Messenger());
            // `Initialize` is waited on synchronously so the cache is loaded before the search
            // runs.
            viewModel.Initialize().Wait();

            viewModel.SearchCommand.Execute("User");
            // The first page holds 25 items, while the result count reports all 30.
            Assert.Equal(25, viewModel.Contacts.Count);
            Assert.Equal(30, viewModel.SearchResultCount);

            // Three loads follow the search, but only pages 2 and 3 are requested. After page 3
            // comes back empty, the third load makes no request.
            viewModel.LoadNextPageCommand.Execute(null);
            viewModel.LoadNextPageCommand.Execute(null);
            viewModel.LoadNextPageCommand.Execute(null);

            Assert.Equal(new[] { 1, 2, 3 }, requestedPages);
            // All 30 profiles are listed once each, in page order.
            Assert.Equal(profiles.Select(p => p.Id), viewModel.Contacts.Select(c => c.Model.Id));
        }

        [Fact]
        public void FavouritesComeFirstSortedByNameAndAChangeMovesTheContactBetweenTheGroups()
        {
            var anna = new Contact { Id = Guid.NewGuid(), FirstName = "Anna" };
            var bob = new Contact { Id = Guid.NewGuid(), FirstName = "Bob", IsFavourite = true };
            var zoe = new Contact { Id = Guid.NewGuid(), FirstName = "Zoe", IsFavourite = true };
            // Passed out of name order, so the grouping has to sort by name itself.
            var viewModel = ContactList(new[] { zoe, anna, bob }, UserType.Technician, true, out _);
            viewModel.Initialize().Wait();

            // Favourites come first, and each group is sorted by name.
            Assert.Equal(new[] { "Favorites: Bob, Zoe", "All contacts: Anna" }, Groups(viewModel));

            // The fake sheet answers with the remove-favourite entry, so Bob leaves the favourites
            // and is sorted into All contacts.
            Tap(viewModel, bob, AppResources.ContactRemoveFavorite);
            Assert.Equal(new[] { "Favorites: Zoe", "All contacts: Anna, Bob" }, Groups(viewModel));

            Tap(viewModel, zoe, AppResources.ContactRemoveFavorite);
            // The favourites group disappears when empty, and the change is written to the
            // `Contact` object itself.
            Assert.Equal(new[] { "All contacts: Anna, Bob, Zoe" }, Groups(viewModel));
            Assert.False(zoe.IsFavourite);
        }

        [Theory]
        [InlineData(UserType.Expert, true, true)]
        [InlineData(UserType.Expert, false, false)]
        [InlineData(UserType.Technician, true, false)]
        public void OnlyAnExpertWithTheFeatureOnIsOfferedToRemoveAContact(UserType userType, bool featureOn, bool offered)
        {
            var contact = new Contact { Id = Guid.NewGuid(), FirstName = "Anna" };
            var viewModel = ContactList(new[] { contact }, userType, featureOn, out var sheets);
            viewModel.Initialize().Wait();

            // A null choice finds no entry in the sheet, which dismisses it, so only the offered
            // entries are checked.
            Tap(viewModel, contact, null);

            // `Single` also asserts that exactly one sheet was shown for one tap.
            Assert.Equal(offered, sheets.Single().Contains(AppResources.ContactRemove));
            Assert.Contains(AppResources.ContactAddFavorite, sheets.Single());
        }

        /// <summary>
        /// Builds the list view model with fakes. `userType` is returned by the account,
        /// `removeFeature` answers every feature query, and `sheets` collects the entry labels of
        /// each action sheet shown.
        /// </summary>
        private static ContactListViewModel ContactList(Contact[] contacts, UserType userType, bool removeFeature, out List<string[]> sheets)
        {
            // A lambda cannot capture an out parameter, so the local `shown` carries the same list
            // into the dialog fake.
            var shown = sheets = new List<string[]>();
            // The cached and the requested contact lists both hold the test's `Contact` objects,
            // so changes made by the view model are visible to the test.
            var manager = Fake.Of<IDataManager>((name, args) =>
                name == nameof(IDataManager.GetCachedContacts) || name == nameof(IDataManager.RequestAllContacts) ? Task.FromResult<IList<Contact>>(contacts.ToList()) : null);
            // The action sheet answers with the entry named by the test's tap, or is dismissed.
            var dialogs = Fake.Of<IDialogService>((name, args) =>
            {
                if (name != nameof(IDialogService.ShowActionSheet))
                {
                    return null;
                }

                // The sheet's entries are keyed by their label, which is what the asserts compare
                // against the resource strings.
                var sheet = (Dictionary<string, AutomationIdContainer<ContactSubmenuSelection>>)args[0];
                shown.Add(sheet.Keys.ToArray());
                // `Dictionary.TryGetValue` throws on a null key, hence the empty-string fallback.
                // A missing key returns null, which stands for a dismissed sheet.
                return Task.FromResult(sheet.TryGetValue(Choice ?? string.Empty, out var chosen) ? chosen : null);
            });
            var account = Fake.Of<IAccountManager>((name, args) =>
                name == nameof(IAccountManager.GetCachedAccountModel) ? Task.FromResult(new AccountModel { UserType = userType }) : null);
            // Answers every feature name with the same value, so this switch governs whichever
            // feature the view model asks about.
            var features = Fake.Of<IFeatureConfig>((name, args) => name == nameof(IFeatureConfig.IsFeatureEnabled) ? (object)removeFeature : null);
            // The fake sees a property read under its getter name, so "get_FeatureConfig" is how
            // the `FeatureConfig` property is answered.
            var featureService = Fake.Of<IFeatureConfigService>((name, args) => name == "get_FeatureConfig" ? features : null);
            return new ContactListViewModel(manager, Fake.Of<INavigationServiceAsync>(), Fake.Of<ILogger>(), dialogs, account,
                Fake.Of<INotificationManager>(), Fake.Connected(), Fake.Of<IDeviceManager>(), featureService, new Messenger());
        }

        /// <summary>
        /// Static and shared by the tests of this class. xUnit runs the tests of one class one
        /// after another, so each test's `Tap` sets it before use.
        /// </summary>
        private static string Choice;

        private static void Tap(ContactListViewModel viewModel, Contact contact, string choice)
        {
            Choice = choice;
            // `Single` requires the contact to appear in exactly one group.
            var item = viewModel.ContactGroups.SelectMany(g => g).Single(i => i.Model == contact);
            // The command gets the contact as its parameter, as the list item would pass it.
            item.OnSubmenuClicked.Execute(contact);
        }

        /// <summary>
        /// Renders each group as "Title: name, name" in displayed order, so whole groupings compare
        /// as strings.
        /// </summary>
        private static IEnumerable<string> Groups(ContactListViewModel viewModel) =>
            viewModel.ContactGroups.Select(g => g.Title + ": " + string.Join(", ", g.Select(i => i.Model.Name)));
    }

    /// <summary>Finding a contact with the server down: a new server is started for the test and stopped before the search.</summary>
    [Collection("device")]
    public class ContactSearchServerDownTests
    {
        [Fact]
        public void SearchingWithTheServerDownListsNobodyAndReportsTheMissingConnection()
        {
            // A server of its own, not the class fixture, so stopping it affects only this test.
            var server = new ServerFixture();
            using var device = new Device();
            string screen;
            // The `finally` stops the server even if navigation fails. On success it stops once
            // the search page is open and before the search is submitted.
            try
            {
                screen = ContactScreen.OpenContacts(device, "tech1@acme.test", "Tech123!");
                screen = device.Tap(screen, "#mainScreen_addContacts_button");
                screen = device.WaitFor("#addContactsScreen_search_entry");
            }
            finally
            {
                server.Dispose();
            }

            // The screen captured while the server ran still gives the entry's number for typing
            // and submitting.
            device.Type(screen, "#addContactsScreen_search_entry", "Tina");
            device.Do("done " + Device.Number(screen, "#addContactsScreen_search_entry"));

            // Polls the device log for up to 20 one-second waits until the error popup is logged.
            for (var i = 0; i < 20 && !device.Log.ToString().Contains("[LoadNextPage] Showing error popup for: No internet connection."); i++)
            {
                device.Do("wait 1");
            }

            Assert.Contains("[LoadNextPage] Showing error popup for: No internet connection.", device.Log.ToString());
            screen = device.Do("show");
            Assert.DoesNotContain("Tina Twotenants", screen);
            // Neither a result nor the search info text may be shown after the failed search.
            Assert.DoesNotContain(AppResources.AddContactsSearchInfo, screen);
        }
    }

    /// <summary>Steps on the contact screens shared by the job tests.</summary>
    internal static class ContactScreen
    {
        /// <summary>Logs in as a new install (EULA, safety instructions) and opens the contacts tab.</summary>
        public static string OpenContacts(Device device, string email, string password)
        {
            // Returns the dump once a contact list item shows, so callers get a list that holds at
            // least one contact.
            device.LogInAsNewInstall(email, password);
            var screen = device.WaitFor("Tab \"Contacts\"");
            device.Tap(screen, "Tab \"Contacts\"");
            return device.WaitFor("#contacts_contact");
        }

        /// <summary>Searches the name on the add page, adds its first match and returns to the list.</summary>
        public static string Add(Device device, string screen, string name)
        {
            device.Tap(screen, "#mainScreen_addContacts_button");
            screen = device.WaitFor("#addContactsScreen_search_entry");
            device.Type(screen, "#addContactsScreen_search_entry", name);
            device.Do("done " + Device.Number(screen, "#addContactsScreen_search_entry"));
            // Taps the first add button shown, so the name should match exactly one person who is
            // not yet a contact.
            screen = device.WaitFor("#addContacts_addContact_button");
            device.Tap(screen, "#addContacts_addContact_button");
            device.Tap(device.WaitFor("The contact has been added."), "Button \"OK\"");
            device.Do("back");
            // Returns once the name appears on the contact list.
            return device.WaitFor(name);
        }

        /// <summary>Opens the options sheet of a contact in the list.</summary>
        public static string Options(Device device, string screen, string name)
        {
            // The sheet's heading shows that it has opened.
            device.Do("tap " + ButtonOf(screen, name, "#contacts_option_button"));
            return device.WaitFor("CHOOSE AN OPTION");
        }

        /// <summary>The title of the group the contact is listed under.</summary>
        public static string GroupOf(string screen, string name)
        {
            // Finds the first line holding the quoted name, then the last group header above it. A
            // header ending in `Group "Favorites"` yields Favorites once the text after its first
            // quote is trimmed of the closing quote and any '\r'. If the name is missing, no line
            // is taken and `Last` throws.
            var lines = screen.Split('\n');
            var at = Array.FindIndex(lines, l => l.Contains("\"" + name + "\""));
            var group = lines.Take(at).Last(l => l.Contains("] Group \""));
            return group.Substring(group.IndexOf('"') + 1).TrimEnd('"', '\r');
        }

        /// <summary>The lines of the list item that holds the name.</summary>
        public static string Row(string screen, string name)
        {
            // A list item is the name's line plus the lines right after it that are indented by
            // two spaces. The first unindented line ends the row.
            var lines = screen.Split('\n');
            var at = Array.FindIndex(lines, l => l.Contains("\"" + name + "\""));
            // Index 0 is the name's line itself, which is taken whatever its indent.
            return string.Join("\n", lines.Skip(at).TakeWhile((l, i) => i == 0 || l.StartsWith("  ")));
        }

        /// <summary>The number of the element with the id inside the list item that holds the name.</summary>
        public static string ButtonOf(string screen, string name, string id) => Device.Number(Row(screen, name), id);
    }
}
