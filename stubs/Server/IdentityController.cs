// Server stand-in: the identity service (token endpoint and Remote.Sdk V1/IIdentityApi.cs routes) on https://localhost:5000.
using System;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using Remote.Sdk.Models;
using TeleService.Shared.Types;

namespace TeleService.Server
{
    [Host("*:5000")]
    public class IdentityController : ControllerBase
    {
        private const string ClientId = "ro.client";
        private const string ClientSecret = "secret";

        private readonly Store store;
        private readonly Tokens tokens;
        private readonly ILogger<IdentityController> logger;

        public IdentityController(Store store, Tokens tokens, ILogger<IdentityController> logger)
        {
            this.store = store;
            this.tokens = tokens;
            this.logger = logger;
        }

        /// <summary>Reachability probe of the client.</summary>
        [HttpGet("/")]
        public IActionResult Root() => Content("identity", "text/plain");

        /// <summary>
        /// OAuth password grant (IdentityModel RequestPasswordTokenAsync). The client may come in
        /// a Basic header or in the form; tenantId (optional) names the tenant of the token.
        /// </summary>
        [HttpPost("/connect/token")]
        [Consumes("application/x-www-form-urlencoded")]
        public IActionResult Token([FromForm] IFormCollection form)
        {
            var (clientId, clientSecret) = BasicCredentials() ?? (form["client_id"].FirstOrDefault(), form["client_secret"].FirstOrDefault());
            if (clientId != ClientId || clientSecret != ClientSecret)
            {
                // This stub answers a failed client check with 400 and a JSON error body even when
                // the client came in a Basic header, whereas OAuth 2.0 asks for 401 with a
                // WWW-Authenticate header in that case.
                return OAuthError("invalid_client", null);
            }

            if (form["grant_type"].FirstOrDefault() != "password")
            {
                return OAuthError("unsupported_grant_type", null);
            }

            lock (store)
            {
                var user = store.UserByEmail(form["username"].FirstOrDefault() ?? string.Empty);
                if (user == null || !Store.VerifyPassword(form["password"].FirstOrDefault(), user.PasswordHash))
                {
                    return OAuthError("invalid_grant", "invalid_username_or_password");
                }

                if (user.LockedOut)
                {
                    return OAuthError("invalid_grant", "locked_out");
                }

                if (user.PasswordResetRequired)
                {
                    return OAuthError("invalid_grant", "password_reset_enabled");
                }

                int? tenantId = null;
                if (int.TryParse(form["tenantId"].FirstOrDefault(), out var requested))
                {
                    if (user.In(requested) == null)
                    {
                        return OAuthError("invalid_grant", "invalid_tenant");
                    }

                    tenantId = requested;
                }

                // Without a tenant the role is the highest the account has anywhere.
                var role = tenantId.HasValue
                    ? user.In(tenantId.Value).UserType
                    : user.Tenants.Select(t => t.UserType).DefaultIfEmpty(UserType.None).Max();
                return Ok(new
                {
                    access_token = tokens.Create(user, tenantId, role.ToString()),
                    token_type = "Bearer",
                    expires_in = (int)Tokens.Lifetime.TotalSeconds,
                    scope = string.Empty,
                });
            }
        }

        /// <summary>Creates an account (open or by invite); the body of the answer is the account id as plain text.</summary>
        [HttpPost("/api/0.1/accounts")]
        public IActionResult CreateAccount([FromBody] RegisterViewModel model)
        {
            if (string.IsNullOrWhiteSpace(model?.Email) || !model.Email.Contains('@'))
            {
                return Errors("InvalidEmail", "Please enter a valid email address.");
            }

            if (string.IsNullOrEmpty(model.Password) || model.Password.Length < 6)
            {
                return Errors("PasswordTooShort", "The password must have at least 6 characters.");
            }

            lock (store)
            {
                if (store.UserByEmail(model.Email) != null)
                {
                    return Errors("DuplicateEmail", $"The email '{model.Email}' is already taken.");
                }

                var user = new UserRecord
                {
                    Id = Guid.NewGuid(),
                    AccountId = Guid.NewGuid(),
                    Email = model.Email.Trim().ToLowerInvariant(),
                    PasswordHash = Store.HashPassword(model.Password),
                };
                store.Data.Users.Add(user);
                store.Save();
                return Content(user.AccountId.ToString(), "text/plain");
            }
        }

        /// <summary>No mail goes out from here: the request is only logged.</summary>
        [HttpGet("/api/0.1/accounts/password/reset/{email}")]
        public IActionResult RequestChangePassword(string email)
        {
            logger.LogInformation("Password reset requested for {Email}", email);
            return Ok();
        }

        [Authorize]
        [HttpPost("/api/0.1/accounts/changePassword")]
        public IActionResult ChangePassword([FromBody] ChangePasswordViewModel model)
        {
            lock (store)
            {
                var user = Caller.UserFrom(HttpContext) is Guid id ? store.User(id) : null;
                if (user == null)
                {
                    return Unauthorized();
                }

                if (model == null || !Store.VerifyPassword(model.OldPassword, user.PasswordHash))
                {
                    return Errors("PasswordMismatch", "The current password is wrong.");
                }

                if (string.IsNullOrEmpty(model.NewPassword) || model.NewPassword.Length < 6)
                {
                    return Errors("PasswordTooShort", "The password must have at least 6 characters.");
                }

                user.PasswordHash = Store.HashPassword(model.NewPassword);
                user.PasswordResetRequired = false;
                store.Save();
                return Ok();
            }
        }

        private (string, string)? BasicCredentials()
        {
            var header = Request.Headers.Authorization.FirstOrDefault();
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // RFC 6749 2.3.1: both parts are form-url-encoded before the Base64 step.
            var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            var colon = decoded.IndexOf(':');
            return colon < 0
                ? null
                : (Uri.UnescapeDataString(decoded.Substring(0, colon).Replace('+', ' ')), Uri.UnescapeDataString(decoded.Substring(colon + 1).Replace('+', ' ')));
        }

        private IActionResult OAuthError(string error, string description) =>
            BadRequest(description == null ? (object)new { error } : new { error, error_description = description });

        private IActionResult Errors(string code, string description) => BadRequest(new[] { new { code, description } });
    }
}
