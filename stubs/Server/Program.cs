// Server stand-in: entry point of the local replacement for the backend the client talks to.
//
// Start (from stubs/Server, after ./make-cert.sh):
//     dotnet run -- --seed seed.json --cert cert/localhost.pfx [--key cert/localhost.key]
//         [--cert-password PW] [--data data.json] [--files files-folder]
// Each option may also come from the environment: SERVER_SEED, SERVER_CERT, SERVER_CERT_KEY,
// SERVER_CERT_PASSWORD, SERVER_DATA, SERVER_FILES. --cert is a .pfx or a PEM certificate (then
// --key names its PEM key). --data keeps everything between runs (read at start instead of the
// seed when it exists, written after each change); without it nothing is kept. Uploaded files go
// to --files (default: a "files" folder beside --data, or a temp folder).
//
// Listeners (the client's "localhost" environment, RequesterClient.Core Common/Environments.cs), loopback only:
//     https://localhost:5000  identity: /connect/token, /api/0.1/accounts...
//     https://localhost:5001  business API /api/0.1/... and the SignalR hub /communication
//
// Seed file (JSON, see seed.json):
// {
//   "minAppVersion": "1.0.0",
//   "tenants": [ { "id": 1, "name": "...",
//                  "realms": [ { "id": "<guid>", "brand": "...", "region": "...", "appIds": ["app-remote"] } ],
//                  "configuration": { "maxParticipantsPerIncident": 10, "maxParticipantsPerCall": 4,
//                                     "createIncidentOnContactAdd": false, "multiBrandEnabled": false,
//                                     "technicians": 10, "experts": 5 } } ],
//   "users": [ { "id": "<guid>", "email": "...", "password": "plain text, hashed at load",
//                "firstName": "...", "lastName": "...", "company": "...", "phoneNumber": "...",
//                "lockedOut": false, "passwordResetRequired": false,
//                "tenants": [ { "tenantId": 1, "userType": "Technician|Expert|Admin|SuperAdmin",
//                               "permissions": "optional; all when left out", "realmIds": ["<guid>"] } ] } ],
//   "contacts": [ { "tenantId": 1, "ownerUserId": "<guid>", "contactUserId": "<guid>", "isFavorite": true } ],
//   "incidents": [ { "id": 1, "tenantId": 1, "title": "...", "description": "...", "realmId": "<guid>",
//                    "status": "Open|InProgress|Closed|Archived", "creator": "<guid>", "owner": "<guid>",
//                    "participants": [ { "id": "<guid>", "lastMessageRead": 0 } ] } ],
//   "messages": [ { "id": 1, "incidentId": 1, "author": "<guid>", "type": "Text", "content": "...",
//                   "created": "2024-01-01T10:00:00Z" } ]
// }
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Serialization;

namespace TeleService.Server
{
    public static class Program
    {
        public const int IdentityPort = 5000;
        public const int BusinessPort = 5001;

        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            string Option(string name, string variable) =>
                builder.Configuration[name] ?? Environment.GetEnvironmentVariable(variable);

            var dataFile = Option("data", "SERVER_DATA");
            var filesFolder = Option("files", "SERVER_FILES")
                ?? Path.Combine(dataFile != null ? Path.GetDirectoryName(Path.GetFullPath(dataFile)) : Path.Combine(Path.GetTempPath(), "teleservice-server-" + Environment.ProcessId), "files");
            var store = new Store(dataFile, Option("seed", "SERVER_SEED"), filesFolder);
            var certificate = LoadCertificate(Option("cert", "SERVER_CERT"), Option("key", "SERVER_CERT_KEY"), Option("cert-password", "SERVER_CERT_PASSWORD"));

            const long maxUpload = 300L * 1024 * 1024;
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Limits.MaxRequestBodySize = maxUpload;
                kestrel.ListenLocalhost(IdentityPort, listen => listen.UseHttps(certificate));
                kestrel.ListenLocalhost(BusinessPort, listen => listen.UseHttps(certificate));
            });
            builder.Services.Configure<FormOptions>(form => form.MultipartBodyLengthLimit = maxUpload);

            var tokens = new Tokens(dataFile == null ? null : dataFile + ".key");
            builder.Services.AddSingleton(store);
            builder.Services.AddSingleton(tokens);
            builder.Services.AddSingleton<HubState>();
            builder.Services.AddSingleton<Notifier>();
            // Nothing here needs data-protection keys that outlive the process (no cookies).
            builder.Services.Configure<KeyManagementOptions>(options => options.XmlRepository = new MemoryXmlRepository());

            builder.Services
                .AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
                .AddJwtBearer(options =>
                {
                    options.MapInboundClaims = false;
                    options.TokenValidationParameters = new TokenValidationParameters
                    {
                        ValidateIssuer = false,
                        ValidateAudience = false,
                        ValidateLifetime = true,
                        ClockSkew = TimeSpan.FromSeconds(30),
                        IssuerSigningKey = tokens.Key,
                        NameClaimType = "sub",
                        RoleClaimType = "role",
                    };
                    options.Events = new JwtBearerEvents
                    {
                        // SignalR sends the token as a query value where a transport cannot set headers.
                        OnMessageReceived = context =>
                        {
                            var token = context.Request.Query["access_token"];
                            if (!string.IsNullOrEmpty(token) && context.HttpContext.Request.Path.StartsWithSegments("/communication"))
                            {
                                context.Token = token;
                            }

                            return Task.CompletedTask;
                        }
                    };
                });
            builder.Services.AddAuthorization();
            builder.Services.AddControllers().AddNewtonsoftJson();
            builder.Services.AddSignalR().AddNewtonsoftJsonProtocol(options =>
            {
                // The client's hub protocol uses declared (PascalCase) names.
                options.PayloadSerializerSettings.ContractResolver = new DefaultContractResolver();
            });

            var app = builder.Build();
            app.UseAuthentication();
            app.UseAuthorization();
            app.MapControllers();
            app.MapHub<CommunicationHub>("/communication").RequireHost($"*:{BusinessPort}");
            app.Run();
        }

        private static X509Certificate2 LoadCertificate(string path, string keyPath, string password)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("A certificate is needed: --cert <pfx or pem> (make one with make-cert.sh).");
            }

            if (path.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".p12", StringComparison.OrdinalIgnoreCase))
            {
                return X509CertificateLoader.LoadPkcs12FromFile(path, password ?? string.Empty);
            }

            return X509Certificate2.CreateFromPemFile(path, keyPath ?? Path.ChangeExtension(path, ".key"));
        }

        private sealed class MemoryXmlRepository : IXmlRepository
        {
            private readonly List<XElement> elements = new List<XElement>();

            public IReadOnlyCollection<XElement> GetAllElements()
            {
                lock (elements)
                {
                    return elements.ToList();
                }
            }

            public void StoreElement(XElement element, string friendlyName)
            {
                lock (elements)
                {
                    elements.Add(element);
                }
            }
        }
    }

    /// <summary>
    /// Issues and checks the server's own access tokens: JWTs signed with HS256 and a key made at
    /// the first start; with --data the key is kept beside the data, so tokens outlive a restart.
    /// </summary>
    public class Tokens
    {
        public static readonly TimeSpan Lifetime = TimeSpan.FromHours(1);

        public Tokens(string keyFile)
        {
            var key = keyFile != null && File.Exists(keyFile) ? File.ReadAllBytes(keyFile) : RandomNumberGenerator.GetBytes(32);
            if (keyFile != null)
            {
                File.WriteAllBytes(keyFile, key);
            }

            Key = new SymmetricSecurityKey(key);
        }

        public SymmetricSecurityKey Key { get; }

        public string Create(UserRecord user, int? tenantId, string role)
        {
            var now = DateTimeOffset.UtcNow;
            var header = new { alg = "HS256", typ = "JWT" };
            var payload = new System.Collections.Generic.Dictionary<string, object>
            {
                ["sub"] = user.Id.ToString(),
                ["userId"] = user.Id.ToString(),
                ["email"] = user.Email,
                ["role"] = role,
                ["iat"] = now.ToUnixTimeSeconds(),
                ["nbf"] = now.ToUnixTimeSeconds(),
                ["exp"] = now.Add(Lifetime).ToUnixTimeSeconds(),
            };
            if (tenantId.HasValue)
            {
                payload["tenantId"] = tenantId.Value.ToString();
            }

            var unsigned = Base64Url(Newtonsoft.Json.JsonConvert.SerializeObject(header)) + "." +
                           Base64Url(Newtonsoft.Json.JsonConvert.SerializeObject(payload));
            using var hmac = new HMACSHA256(Key.Key);
            return unsigned + "." + Base64UrlEncoder.Encode(hmac.ComputeHash(Encoding.ASCII.GetBytes(unsigned)));
        }

        private static string Base64Url(string text) => Base64UrlEncoder.Encode(Encoding.UTF8.GetBytes(text));
    }
}
