using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Connectivity;
using Plugin.Settings;
using Refit;
using RequesterClient.Tests.Jobs;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using SelmeVex.TeleService.RequesterClient.Core.Repository.SQLite;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Service.Api;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.Validation.Pages.AccountData;
using TeleService.Shared.Types;
using Xunit;

namespace RequesterClient.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void JwtClaimsAreReadFromThePayload()
        {
            // JWT segments are base64url without padding, so the payload is encoded that way here
            // ('=' trimmed, '+' and '/' swapped). The reader has to cope with both. The signature
            // ".sig" is not valid, so the claims come back without any signature check.
            var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"exp\":1893456000,\"role\":\"Expert\"}")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var token = "eyJhbGciOiJIUzI1NiJ9." + payload + ".sig";

            // A numeric claim comes back as its JSON text.
            Assert.Equal("1893456000", JwtUtils.GetValueFromAccessToken(token, "exp"));
            // A claim that is not in the payload gives null, not an exception.
            Assert.Null(JwtUtils.GetValueFromAccessToken(token, "tenant"));
        }

        [Fact]
        public void AccountDataValidatorNamesEachFailingField()
        {
            // Only FirstName (empty) and Phone (not a number) should fail. LastName and Company
            // are valid.
            var account = new AccountModel { FirstName = "", LastName = "Doe", Company = "ACME", Phone = "call me" };

            var failed = new AccountDataValidator(account).Validate().Select(f => f.FieldName).ToList();

            // The array compare checks that exactly these two fields fail, in this order.
            Assert.Equal(new[] { AppResources.FirstName, AppResources.PhoneNumber }, failed);
        }

        [Fact]
        public async Task ApiServiceKeysUserStatusesByGuid()
        {
            var user = Guid.NewGuid();
            var handler = new JsonHandler("{\"" + user + "\":\"Away\"}");
            // The asset loader answers "localhost" for every asset name. A fresh settings file
            // keeps values saved by other runs out of the configuration.
            ApiConfigurationManager.LoadConfiguration(new Assets("localhost"), new SettingsImplementation(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json")));
            var service = new ApiService(Fake.Of<ILogger>(), CrossConnectivity.Current, new HttpManagerDouble(handler), null);

            var statuses = await service.GetUserStatuses(new[] { user }, CancellationToken.None);

            Assert.Equal(UserStatus.Away, statuses[user]);
            // The base address comes from the "localhost" environment loaded above.
            Assert.StartsWith("https://localhost:5001/", handler.LastUri.ToString());
        }

        [Fact]
        public async Task WritesThatRunAtOnceDoNotInterleave()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Each run gets a new database folder, so the count below starts from zero. Every
            // other IFileAccess member answers null.
            var repository = new SqlRepository(Fake.Of<IFileAccess>((name, args) => name == "get_DatabaseFolder" ? folder : null), Fake.Of<ILogger>());

            // 8 tasks each write 200 new rows at the same time. Lost or interleaved writes would
            // show as fewer rows or as an exception.
            await Task.WhenAll(Enumerable.Range(0, 8).Select(i => Task.Run(() =>
                repository.InsertOrUpdateAllAsync(Enumerable.Range(0, 200).Select(j => new ProfileModel { Id = Guid.NewGuid() }).ToList()))));

            // 8 × 200 = 1600 rows.
            Assert.Equal(1600, (await repository.GetAllDataAsync<ProfileModel>()).Count);
        }

        private sealed class Assets : IAssetLoader
        {
            private readonly string environment;

            public Assets(string environment) => this.environment = environment;

            public string LoadStringAsset(string name) => environment;
        }

        private sealed class JsonHandler : HttpMessageHandler
        {
            private readonly string json;

            public JsonHandler(string json) => this.json = json;

            public Uri LastUri { get; private set; }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                LastUri = request.RequestUri;
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
            }
        }

        /// <summary>Sends through the given handler; proxy set-up answers <paramref name="proxySetUp"/> and is recorded.</summary>
        internal sealed class HttpManagerDouble : IHttpManager
        {
            private readonly HttpMessageHandler handler;
            private readonly bool proxySetUp;

            public HttpManagerDouble(HttpMessageHandler handler, bool proxySetUp = false)
            {
                this.handler = handler;
                this.proxySetUp = proxySetUp;
            }

            /// <summary>The forceRequest argument of each proxy set-up.</summary>
            public List<bool> SetupCalls { get; } = new List<bool>();

            /// <summary>
            /// Fixed tenant for every request.
            /// </summary>
            public int? TenantId => 1;
            /// <summary>
            /// Subscribing does nothing, and the event is never raised.
            /// </summary>
            public event EventHandler HttpClientConfigurationChanged { add { } remove { } }
            /// <summary>
            /// disposeHandler is false, so disposing a client leaves the shared handler usable and
            /// its LastUri readable.
            /// </summary>
            public HttpClient CreateSecureHttpClient(bool forceUnauthenticated = false) => new HttpClient(handler, false);
            public Task RequestAndSetToken(string accountName, string password, int tenantId) => Task.CompletedTask;
            public void SetToken(string token, int tenantId) { }
            public Task RefreshToken() => Task.CompletedTask;
            public HttpMessageHandler CreateSecureProxyHttpMessageHandler() => handler;
            public Task<string> GetActiveToken(bool forceRefresh = false) => Task.FromResult("token");
            public void Reset() { }
            public Task<HttpClient> CreateSecureHttpClientAndToken(string accountName, string password) => Task.FromResult(CreateSecureHttpClient());
            public Task<bool> SetupProxyAuthentication(bool forceRequest = false)
            {
                SetupCalls.Add(forceRequest);
                return Task.FromResult(proxySetUp);
            }
        }
    }
}
