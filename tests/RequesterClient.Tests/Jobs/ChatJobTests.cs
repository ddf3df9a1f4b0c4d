using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MediaManager;
using Remote.Sdk.Models;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.DevicePairing;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Media;
using Xunit;
using IFileAccess = SelmeVex.TeleService.RequesterClient.Core.FileAccess.IFileAccess;
using Incident = SelmeVex.TeleService.RequesterClient.Core.Model.Incident.Incident;

namespace RequesterClient.Tests.Jobs
{
    /// <summary>
    /// The incident chat, sending and opening files, the file library and notifications, with tech1
    /// and the expert on two devices against the server stand-in; each test
    /// works in an incident it creates itself. Then the rules they rest on: message paging, read marks, the chat order.
    /// </summary>
    [Collection("device")]
    public class ChatJobTests : IClassFixture<ServerFixture>
    {
        private const string Tech = "tech1@acme.test";
        private const string Expert = "expert@acme.test";
        /// <summary>
        /// These ids go into the incident body as creator and owner, and LastRead matches
        /// participants against them, so they must be the server's ids for the two accounts above.
        /// </summary>
        private const string ExpertId = "a0000000-0000-4000-8000-000000000001";
        private const string TechId = "a0000000-0000-4000-8000-000000000002";

        // A 64x48 red PNG.
        private static readonly byte[] Png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAEAAAAAwCAIAAAAuKetIAAAAQ0lEQVR42u3PQQkAAAgEsItz/VMYywp+hcEKLNO+FgEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQGBqwWPoCDEkZcDMwAAAABJRU5ErkJggg==");

        [Fact]
        public void AMessageReachesTheOthersOpenChatAndListOlderOnesLoadOnScrollUpAndAClosedIncidentIsReadOnly()
        {
            // Eight hex characters of a new Guid make the title unique, so WaitFor and Open find
            // this test's incident and no other one on the shared server.
            var title = "Chat " + Guid.NewGuid().ToString("N").Substring(0, 8);
            var incident = Rest.CreateIncident(title);
            // The loop runs for i from 0 to 25 and posts 26 messages, m00 to m25, more than the
            // chat shows when it first opens; the assertion after opening relies on m00 being left
            // out.
            for (var i = 0; i <= 25; i++)
            {
                Rest.Post(Expert, $"incidents/{incident}/messages", $"{{\"type\":6,\"content\":\"m{i:00}\"}}");
            }

            using var tech = LoggedIn(Tech, "Tech123!");
            using var expert = LoggedIn(Expert, "Expert123!");
            var screen = Open(tech, title);
            screen = tech.WaitFor("\"m25\"");
            Assert.DoesNotContain("\"m00\"", screen);
            // Rest.Messages lists newest first, so First is the id of m25; opening the chat should
            // move tech1's read mark on the server to it.
            var newest = Rest.Messages(Tech, incident).First();
            Eventually(() => LastRead(incident, TechId) == newest);

            // The expert opens the chat before tech1 sends, so the message has to arrive in a chat
            // that is already open.
            Open(expert, title);
            screen = tech.Type(screen, "#chatScreen_message_input", "hello from tom");
            tech.Tap(screen, "#chatScreen_send_button");
            screen = expert.WaitFor("\"hello from tom\"");
            expert.Tap(screen, "#chatScreen_back_button");
            // After going back, the incident list row shows the last message with an arrow in
            // front, which proves the list was updated as well.
            expert.WaitFor("\"→ hello from tom\" #incidentInfo_incidentMessage_text");

            // A fresh dump gives the element number of m25; scrolling there toward the top should
            // load the older page until m00 appears.
            screen = tech.Do("scroll " + Device.Number(tech.Do("show"), "\"m25\"") + " top");
            tech.WaitFor("\"m00\"");

            // The incident is closed through REST, so tech1's open chat has to change to the
            // read-only notice without any action on the device.
            Rest.Put(Expert, $"incidents/{incident}/state/close");
            tech.WaitFor("This incident is closed. Reopen it to write messages.");
        }

        [Fact]
        public void APickedPhotoIsSentThroughThePreviewToBothSidesAndAnOversizedVideoIsRefused()
        {
            var title = "Photo " + Guid.NewGuid().ToString("N").Substring(0, 8);
            Rest.CreateIncident(title);
            var folder = Paths.NewFolder("media");
            var photo = Path.Combine(folder, "pump.png");
            File.WriteAllBytes(photo, Png);
            var video = Path.Combine(folder, "long.mp4");
            // 251 × 1024 × 1024 = 263,192,576 bytes.
            using (var stream = File.Create(video))
            {
                // Just over the app's 250 MB limit; sparse, so nothing is written.
                stream.SetLength(251L * 1024 * 1024);
            }

            // tech is not declared with using, because the finally block has to dispose it before
            // deleting its data folder.
            var tech = LoggedIn(Tech, "Tech123!");
            using var expert = LoggedIn(Expert, "Expert123!");
            try
            {
                SendPhotoAndVideo(tech, expert, title, photo, video);
            }
            finally
            {
                tech.Dispose();
                Directory.Delete(tech.DataFolder, true);
                Directory.Delete(folder, true);
            }
        }

        private static void SendPhotoAndVideo(Device tech, Device expert, string title, string photo, string video)
        {
            // The expert opens the chat before tech1, so the photo is checked on a receiver whose
            // chat is already open.
            Open(expert, title);
            Open(tech, title);
            // pick sets the file that the next picker shown on the device will return; the camera
            // button and the photo option then open that picker.
            tech.Do("pick " + photo);
            var screen = tech.Tap(tech.Do("show"), "#chatScreen_camera_button");
            tech.Tap(screen, "#chatScreen_optionsPhoto_button");
            screen = tech.WaitFor("\"pump.png\" #imagePreviewScreen_imgName_text");
            screen = tech.Tap(screen, "#imagePreviewScreen_edit_button");
            Assert.Contains("#annotationColor_primary_button", screen);
            // The canvas element's number comes from the dump, and the three points are drawn as
            // one stroke, which the next assertion reads as lines: 1.
            screen = tech.Do($"draw {Device.Number(screen, "Canvas \"")} 10,10 40,40 80,60");
            Assert.Contains("Canvas \"lines: 1", screen);
            tech.Tap(screen, "#imagePreviewScreen_send_button");
            // The sender sees the file as #chats_my_file and the receiver as #chats_their_file,
            // and both show the png type label.
            screen = tech.WaitFor("#chats_my_file");
            Assert.Contains("\"png\" #chats_fileType_text", screen);
            screen = expert.WaitFor("#chats_their_file");
            Assert.Contains("\"png\" #chats_fileType_text", screen);

            tech.Do("pick " + video);
            screen = tech.Tap(tech.Do("show"), "#chatScreen_camera_button");
            tech.Tap(screen, "#chatScreen_optionsVideo_button");
            screen = tech.WaitFor("#videoScreen_send_button");
            tech.Tap(screen, "#videoScreen_send_button");
            // The video passes the preview screen and is refused only on send, with the size
            // message.
            tech.WaitFor("The file is too large to upload.");
        }

        [Fact]
        public void AFileIsDownloadedAndOpenedAndWhenItsOwnerDeletesAnotherTheOtherSideSeesItDeleted()
        {
            var title = "Files " + Guid.NewGuid().ToString("N").Substring(0, 8);
            var incident = Rest.CreateIncident(title);
            // Both files are posted through REST before login, as tech1's messages; the pdf comes
            // second.
            Rest.SendFile(incident, "valve.png", "image/png", Png);
            Rest.SendFile(incident, "manual.pdf", "application/pdf", Encoding.ASCII.GetBytes("%PDF-1.4 manual"));

            using var tech = LoggedIn(Tech, "Tech123!");
            using var expert = LoggedIn(Expert, "Expert123!");
            Open(tech, title);
            var screen = Open(expert, title);
            // Waiting for the pdf, the later message, means both file items are in the dump before
            // the png's number is looked up.
            screen = expert.WaitFor("\"pdf\" #chats_fileType_text");

            var png = FileItem(screen, "#chats_their_file", "\"png\"");
            expert.Do("tap " + png);
            screen = expert.Do("wait 2");
            // The first tap may only start the download. The tap and wait are repeated up to 10
            // times until the image preview opens, and the name assertion then fails if it never
            // did.
            for (var i = 0; i < 10 && !screen.Contains("#imagePreviewScreen_imgName_text"); i++)
            {
                screen = expert.Do("tap " + png);
                screen = expert.Do("wait 1");
            }

            Assert.Contains("\"valve.png\" #imagePreviewScreen_imgName_text", screen);
            expert.Do("back");

            screen = tech.WaitFor("\"pdf\" #chats_fileType_text");
            // A long press on tech1's own pdf opens its menu. The tap goes to the element just
            // before the Delete file label, in the same way Open taps the element before a title.
            screen = tech.Do("long " + FileItem(screen, "#chats_my_file", "\"pdf\""));
            tech.Do("tap " + (int.Parse(Device.Number(screen, "\"Delete file\"")) - 1));
            screen = tech.WaitFor("\"File deleted\"");
            Assert.DoesNotContain("\"pdf\" #chats_fileType_text", screen);

            // The expert's chat still lists the pdf after the deletion; only a tap on it shows
            // File deleted, while the png stays listed.
            screen = expert.WaitFor("\"pdf\" #chats_fileType_text");
            expert.Do("tap " + FileItem(screen, "#chats_their_file", "\"pdf\""));
            screen = expert.WaitFor("\"File deleted\"");
            Assert.Contains("\"png\" #chats_fileType_text", screen);
        }

        [Fact]
        public void TheLibraryListsADownloadedFileByDateWhichCanBeOpenedSentToTheIncidentAndRemoved()
        {
            var title = "Library " + Guid.NewGuid().ToString("N").Substring(0, 8);
            var incident = Rest.CreateIncident(title);
            Rest.SendFile(incident, "gauge.png", "image/png", Png);

            using var expert = LoggedIn(Expert, "Expert123!");
            Open(expert, title);
            var screen = expert.WaitFor("\"png\" #chats_fileType_text");
            var item = FileItem(screen, "#chats_their_file", "\"png\"");
            // Tapping opens the file and leaves a downloaded copy for the Library. Unlike the test
            // above, the loop waits before each repeat tap.
            screen = expert.Do("tap " + item);
            for (var i = 0; i < 10 && !screen.Contains("#imagePreviewScreen_imgName_text"); i++)
            {
                screen = expert.Do("wait 1");
                screen = expert.Do("tap " + item);
            }

            expert.Do("back");
            expert.Tap(expert.WaitFor("#chatScreen_back_button"), "#chatScreen_back_button");
            screen = expert.Tap(expert.WaitFor("Tab \"Library\""), "Tab \"Library\"");
            screen = expert.WaitFor("\"gauge.png\" #fileInfo_fileType_text");
            // The file was downloaded during this run, so it is grouped under Today, and its row
            // names the incident as #id followed by the title.
            Assert.Contains("Group \"Today\"", screen);
            Assert.Contains("\"#" + incident + " " + title + "\" #fileInfo_fileName_text", screen);

            expert.Tap(screen, "Tab \"Incidents\"");
            Open(expert, title);
            screen = expert.Tap(expert.WaitFor("#chatScreen_camera_button"), "#chatScreen_camera_button");
            // The local option opens the same library list, now used to pick a file to send into
            // the incident.
            screen = expert.Tap(screen, "#chatScreen_optionsLocal_button");
            screen = expert.WaitFor("\"gauge.png\" #fileInfo_fileType_text");
            // The element two before the file label is the row that is tapped to open the preview.
            expert.Do("tap " + (int.Parse(Device.Number(screen, "\"gauge.png\"")) - 2));
            screen = expert.WaitFor("#imagePreviewScreen_send_button");
            expert.Tap(screen, "#imagePreviewScreen_send_button");
            screen = expert.WaitFor("#chats_my_file");
            // The incident should now hold two messages on the server: the file posted through
            // REST and the copy sent from the library.
            Eventually(() => Rest.Messages(Expert, incident).Count == 2);

            expert.Tap(screen, "#chatScreen_back_button");
            screen = expert.Tap(expert.WaitFor("Tab \"Library\""), "Tab \"Library\"");
            // The options button of the first library item leads to the remove action.
            screen = expert.WaitFor("#files_option_button");
            screen = expert.Tap(screen, "#files_option_button");
            expert.Tap(screen, "#fileListScreen_optionsRemove_button");
            // The copy sent last is named gauge_v1.png and listed first.
            expert.WaitFor("\"Deleted gauge");
        }

        [Fact]
        public void AMessageInTheBackgroundIsInTheShadeAndOpensItsChatAndInTheForegroundItsBannerDoes()
        {
            var title = "Notify " + Guid.NewGuid().ToString("N").Substring(0, 8);
            var incident = Rest.CreateIncident(title);

            using var tech = LoggedIn(Tech, "Tech123!");
            tech.WaitFor(title);
            // With the app in the background, the message should become a system notification
            // instead of an in-app banner.
            tech.Do("background");
            Rest.Post(Expert, $"incidents/{incident}/messages", "{\"type\":6,\"content\":\"are you there\"}");
            var shade = tech.Do("shade");
            // The shade is read up to 20 times, one second apart, until the expert's notification
            // appears; First below throws if it never came.
            for (var i = 0; i < 20 && !shade.Contains("Erika Expert sent a message."); i++)
            {
                tech.Do("wait 1");
                shade = tech.Do("shade");
            }

            var line = shade.Split('\n').First(l => l.Contains("Erika Expert sent a message."));
            // The notification number is taken from the text between the first character and the
            // first closing parenthesis: for a line starting (4), Substring(1, 2 - 1) gives 4.
            tech.Do("notify " + line.Substring(1, line.IndexOf(')') - 1));
            var screen = tech.WaitFor("\"are you there\"");
            // Tapping the notification has to open that incident's chat, whose header shows #id
            // followed by the title.
            Assert.Contains("\"#" + incident + " " + title + "\" #incidentInfo_incidentNumber_text", screen);

            tech.Tap(screen, "#chatScreen_back_button");
            tech.WaitFor("\"→ are you there\"");
            // tech1 is now in the foreground on the incident list, so this message should show as
            // the in-app banner, and tapping the element before its text opens the chat.
            Rest.Post(Expert, $"incidents/{incident}/messages", "{\"type\":6,\"content\":\"still there?\"}");
            screen = tech.WaitFor("Erika Expert sent a message.\" #allPages_notificationItemMessage_text");
            tech.Do("tap " + (int.Parse(Device.Number(screen, "#allPages_notificationItemMessage_text")) - 1));
            tech.WaitFor("\"still there?\" #chats_chats_text");
        }

        [Fact]
        public async Task OlderPagesAreAskedBeforeTheOldestCachedMessageUntilAShortPageEndsTheHistory()
        {
            // asked collects the fourth argument of every API call, the anchor id the manager
            // requests older messages from.
            var asked = new List<string>();
            // The fake API answers with 25 messages and then 3. A third call would dequeue from an
            // empty queue and throw, so the null result on the third load also proves that no
            // request was sent.
            var pages = new Queue<int>(new[] { 25, 3 });
            var api = Fake.Of<IApiService>((name, args) =>
            {
                asked.Add((string)args[3]);
                var count = pages.Dequeue();
                return Task.FromResult(Enumerable.Range(1, count).Select(i => new Message { Id = i, MessageType = MessageType.Text, Content = "m" + i }).ToList());
            });
            // Only the SelectedIncident getter is answered, with incident 7; every other
            // IIncidentManager member returns null.
            var incidents = Fake.Of<IIncidentManager>((name, args) =>
                name == "get_SelectedIncident" ? new Incident(new Remote.Sdk.Models.Incident { Id = 7 }, Guid.Empty) : null);
            var manager = new MessageManager(api, null, Fake.Of<IDeviceManager>(), Fake.Of<ILogger>(),
                Fake.Of<IDataManager>(), incidents);
            // The cached ids are not in order, and the request has to name 31, the lowest of them,
            // not the first or last one added.
            manager.CachedMessages.AddRange(new[] { 40L, 31L, 35L }.Select(id => new MessageModel { Id = id }));

            // A page of 25 leaves CanLoadMore true, the short page of 3 sets it false, and after
            // that LoadNextMessagesPage returns null.
            Assert.Equal(25, (await manager.LoadNextMessagesPage()).Count);
            Assert.True(manager.CanLoadMore);
            Assert.Equal(3, (await manager.LoadNextMessagesPage()).Count);
            Assert.False(manager.CanLoadMore);
            Assert.Null(await manager.LoadNextMessagesPage());

            // Both requests carry 31, the lowest cached id; the pages that came back did not move
            // the anchor here.
            Assert.Equal(new[] { "31", "31" }, asked);
        }

        [Fact]
        public void AnIncidentIsUnreadUntilTheLastReadMessageReachesItsLastMessage()
        {
            var user = Guid.NewGuid();
            // The user has read up to message 11, while the incident's last message is 12 and is
            // by someone else.
            var incident = new Incident(new Remote.Sdk.Models.Incident
            {
                Id = 3,
                Messages = new List<Message> { new Message { Id = 12, Author = Guid.NewGuid(), MessageType = MessageType.Text } },
                Participants = new List<Participant> { new Participant { Id = user, LastMessageRead = 11 } }
            }, user);

            // With the read mark one below the last message the action is View;
            // UpdateLastAction(12) brings it to the last message and turns it into Reply.
            Assert.Equal(IncidentAction.View, incident.LastAction);
            incident.UpdateLastAction(12);
            Assert.Equal(IncidentAction.Reply, incident.LastAction);
        }

        [Fact]
        public async Task TheChatListsMessagesOldestFirstUnderOneHeaderADayAndAnAddedPageIsInPlaceWhenTheTaskEnds()
        {
            var posted = new List<Action>();
            // Every dispatch call stores its action and returns a task that runs all stored
            // actions after 50 ms and clears the list, so awaiting AddRange means its changes are
            // in place.
            var device = Fake.Of<IDeviceManager>((name, args) =>
            {
                posted.Add((Action)args[0]);
                return Task.Run(async () => { await Task.Delay(50); posted.ForEach(a => a()); posted.Clear(); });
            });
            var messages = new MessagesCollection(device);
            // 08:00 local time is changed to UTC, so message 1 at 08:00 and message 2 at 10:00
            // fall on one local day and message 3 on the next day.
            var day = new DateTime(2024, 5, 2, 8, 0, 0, DateTimeKind.Local).ToUniversalTime();
            MessageViewModel Message(long id, DateTime created) => new MessageViewModel(new MessageModel { Id = id, CreateDateTime = created });

            // Pages are added out of order: 3 and 2 first, then 1 in a later call, and the list
            // must still come out as 1, 2, 3.
            await messages.AddRange(new[] { Message(3, day.AddDays(1)), Message(2, day.AddHours(2)) });
            await messages.AddRange(new[] { Message(1, day) });

            Assert.Equal(new long[] { 1, 2, 3 }, messages.Where(m => !(m is MessageHeaderViewModel)).Select(m => m.Model.Id).ToArray());
            // One header per local day gives five entries: header, 1, 2, header, 3.
            Assert.Equal(new[] { true, false, false, true, false }, messages.Select(m => m is MessageHeaderViewModel).ToArray());
        }

        [Fact]
        public async Task TheVideoPreviewTellsItsSendButtonThePreviewModeItHasSet()
        {
            var preview = new VideoPreviewViewModel(Fake.Of<IDataManager>(), Fake.Of<INavigationServiceAsync>(), Fake.Of<ILogger>(), Fake.Of<IDialogService>(),
                Fake.Of<INotificationManager>(), Fake.Connected(), Fake.Of<IDeviceManager>(), Fake.Of<IPairedDeviceCallManager>(), Fake.Of<IPairingManager>(),
                Fake.Of<IFileAccess>(), new Messenger(), Fake.Of<IMediaManager>());
            var told = new List<bool>();
            // told records the value of IsSendAvailable each time the preview raises a change for
            // it, so the last entry is the state the send button ends in.
            preview.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(VideoPreviewViewModel.IsSendAvailable))
                {
                    told.Add(preview.IsSendAvailable);
                }
            };

            // The parameter carries id 7, the edit-preview mode and a video path; after Initialize
            // the last value raised must be true.
            await preview.Initialize(new MediaPageParameter(null, 7, FileViewerMode.MediaEditPreview, "/tmp/clip.mp4"));

            Assert.True(told.Last());
        }

        private static void Eventually(Func<bool> condition)
        {
            // The condition is checked up to 20 times, 500 ms apart, about 10 seconds in all; the
            // final check is repeated in an assertion so a timeout fails the test.
            for (var i = 0; i < 20 && !condition(); i++)
            {
                Thread.Sleep(500);
            }

            Assert.True(condition());
        }

        private static Device LoggedIn(string email, string password)
        {
            // Each call sets up a new install and logs in. The caller owns the device and has to
            // dispose it.
            var device = new Device();
            device.LogInAsNewInstall(email, password);
            device.WaitFor("Tab \"Incidents\"");
            return device;
        }

        /// <summary>Taps the incident's row in the list (the row is the element before its title) and waits for its chat.</summary>
        private static string Open(Device device, string title)
        {
            var screen = device.WaitFor(title);
            // WaitFor also matches the title in an open chat's header, so when the message input
            // is already on screen there is nothing to tap.
            if (screen.Contains("#chatScreen_message_input"))
            {
                return screen;
            }

            device.Do("tap " + (int.Parse(Device.Number(screen, title)) - 1));
            return device.WaitFor("#chatScreen_message_input");
        }

        /// <summary>The number of the file item (marked by its automation id) whose type label holds the text.</summary>
        private static string FileItem(string screen, string marker, string type)
        {
            // item holds the bracketed number of the last line that contained the marker, and the
            // first type line after it returns that number. For example, [12] with
            // #chats_their_file followed by "png" #chats_fileType_text returns 12.
            string item = null;
            foreach (var line in screen.Split('\n'))
            {
                if (line.Contains(marker))
                {
                    item = line.Substring(line.IndexOf('[') + 1, line.IndexOf(']') - line.IndexOf('[') - 1);
                }
                else if (line.Contains(type + " #chats_fileType_text") && item != null)
                {
                    return item;
                }
            }

            // The exception is thrown when no marker line is followed by a type line with the
            // given text.
            throw new InvalidOperationException("no file item of type " + type);
        }

        private static long LastRead(long incident, string userId)
        {
            // The incident is read as tech1; First throws if no participant has the given id.
            using var json = JsonDocument.Parse(Rest.Send(Tech, HttpMethod.Get, $"incidents/{incident}", null));
            return json.RootElement.GetProperty("participants").EnumerateArray()
                .First(p => p.GetProperty("id").GetString() == userId).GetProperty("lastMessageRead").GetInt64();
        }

        /// <summary>
        /// What the other side does on its own device, straight on the server stand-in's REST API.
        /// </summary>
        private static class Rest
        {
            private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true });

            /// <summary>An incident of tech1 with the expert as owner and participant; its id.</summary>
            public static long CreateIncident(string title)
            {
                // tech1 is the creator and the expert the owner; the realm id is sent as given.
                var body = $"{{\"creator\":\"{TechId}\",\"owner\":\"{ExpertId}\",\"realmId\":\"0b1f6c2e-1a11-4c55-9b7a-000000000101\",\"title\":\"{title}\"}}";
                using var json = JsonDocument.Parse(Post(Tech, "incidents", body));
                return json.RootElement.GetProperty("id").GetInt64();
            }

            /// <summary>tech1 uploads a file and posts it into the incident.</summary>
            public static void SendFile(long incident, string name, string mimeType, byte[] content)
            {
                // The file goes in a multipart field named File. The id the server returns is then
                // posted as the content of a type 1 message into the incident.
                var file = new ByteArrayContent(content);
                file.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
                var form = new MultipartFormDataContent { { file, "File", name } };
                using var json = JsonDocument.Parse(Send(Tech, HttpMethod.Post, "files", form));
                Post(Tech, $"incidents/{incident}/messages", $"{{\"type\":1,\"content\":\"{json.RootElement.GetProperty("id").GetString()}\"}}");
            }

            /// <summary>The incident's message ids, newest first.</summary>
            public static List<long> Messages(string email, long incident)
            {
                // Only page 1, of up to 100 messages, is read. The tests post at most 26 messages,
                // so the list is complete for them.
                using var json = JsonDocument.Parse(Send(email, HttpMethod.Get, $"incidents/{incident}/messages/full?page=1&pageCount=100", null));
                return json.RootElement.EnumerateArray().Select(m => m.GetProperty("id").GetInt64()).ToList();
            }

            public static string Post(string email, string path, string json) =>
                Send(email, HttpMethod.Post, path, new StringContent(json, Encoding.UTF8, "application/json"));

            public static string Put(string email, string path) => Send(email, HttpMethod.Put, path, null);

            public static string Send(string email, HttpMethod method, string path, HttpContent content)
            {
                // Every request goes to the API on port 5001 with a fresh bearer token and the
                // same extra header.
                var request = new HttpRequestMessage(method, "https://localhost:5001/api/0.1/" + path) { Content = content };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token(email));
                request.Headers.Add("tortevex-tid", "1");
                // The call is synchronous, and any status outside the success range fails the test
                // with the method, path, status code and response body.
                var response = Client.Send(request);
                var text = response.Content.ReadAsStringAsync().Result;
                Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
                return text;
            }

            private static string Token(string email)
            {
                // A password grant is made for each request. Any email other than the expert's
                // gets tech1's password.
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "password",
                    ["client_id"] = "ro.client",
                    ["client_secret"] = "secret",
                    ["username"] = email,
                    ["password"] = email == Expert ? "Expert123!" : "Tech123!",
                    ["tenantId"] = "1"
                });
                // The token service runs on port 5000, apart from the API.
                var response = Client.PostAsync("https://localhost:5000/connect/token", form).Result;
                using var json = JsonDocument.Parse(response.Content.ReadAsStringAsync().Result);
                return json.RootElement.GetProperty("access_token").GetString();
            }
        }

    }
}
