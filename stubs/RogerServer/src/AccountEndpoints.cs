// Stand-in for the Roger cloud server (not reachable here): regions, tenant lookup, sign-in (TokenAuth), desktop-client device flow, profiles.
using System.Net;
using System.Security.Cryptography;
using FennoNo.RogerClient.Application.Shared.Configuration;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.Account;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;

namespace RogerServer;

/// <summary>Body of DesktopClient/Token; 002's input class has GrantType and ClientId as fixed getters.</summary>
sealed class DeviceTokenInput
{
    public string GrantType { get; set; }
    public string DeviceCode { get; set; }
    public string ClientId { get; set; }
}

/// <summary>R4 reply; ExpiresIn/RefreshTokenExpireIn repeat the lifetimes under the names of the agent's Token model (QR polling reads it directly).</summary>
sealed class DesktopClientTokenResult : RogerDesktopClientTokenResponse
{
    public int ExpiresIn => ExpireInSeconds;
    public int RefreshTokenExpireIn => RefreshTokenExpireInSeconds;
}

static class AccountEndpoints
{
    const string DeviceGrant = "urn:ietf:params:oauth:grant-type:device_code";

    public static void Map(WebApplication app, Store s)
    {
        app.MapGet("/api/regions", (HttpContext ctx) =>
        {
            var b = Api.BaseUrl(ctx);
            return Results.Json(s.Data.Regions.Select(r => new RegionItem
            {
                id = r.id, name = r.name, region = r.region, development = r.development,
                personalTenant = r.personalTenant, endpoint = b, web = b, amqp = r.amqp,
            }).ToList());
        });

        // R11: any tenant header is ignored.
        app.MapPost("/api/services/app/Account/IsTenantAvailableByDesktopClient", async (HttpContext ctx) =>
        {
            var input = await Api.Body<IsTenantAvailableInput>(ctx);
            if (string.IsNullOrWhiteSpace(input.TenancyName))
            {
                throw new ApiError(400, "Your request is not valid!", "TenancyName is required");
            }

            lock (s.Sync)
            {
                var tenant = s.Tenant(input.TenancyName.Trim());
                return Api.Ok(tenant == null ? new IsTenantAvailableResponse { State = TenantAvailabilityState.NotFound }
                    : !tenant.IsActive ? new IsTenantAvailableResponse { State = TenantAvailabilityState.InActive }
                    : new IsTenantAvailableResponse
                    {
                        State = TenantAvailabilityState.Available,
                        TenantId = tenant.Id,
                        ServerRootAddress = Api.BaseUrl(ctx) + "/",
                        Providers = tenant.Providers.Select(p => new Provider { Name = p.Name, ClientId = p.ClientId }).ToList(),
                    });
            }
        });

        // R7
        app.MapPost("/api/TokenAuth/Authenticate", async (HttpContext ctx) =>
        {
            var input = await Api.Body<RogerAuthenticateInput>(ctx);
            lock (s.Sync)
            {
                var tenant = s.Tenant(Api.HeaderTenantId(ctx));
                if (tenant is { IsActive: false })
                {
                    throw LoginFailed("Tenant is not active");
                }

                var user = tenant?.Users.FirstOrDefault(u => Api.Same(u.UserName, input.UserNameOrEmailAddress) || Api.Same(u.EmailAddress, input.UserNameOrEmailAddress));
                if (user == null || user.Password != input.Password)
                {
                    throw LoginFailed("Invalid user name or password");
                }

                if (user.TwoFactorProviders.Count > 0)
                {
                    if (string.IsNullOrWhiteSpace(input.TwoFactorVerificationCode))
                    {
                        return Api.Ok(new RogerAuthenticationTokensResponse
                        {
                            RequiresTwoFactorVerification = true,
                            UserId = user.Id,
                            TwoFactorAuthProviders = user.TwoFactorProviders,
                            ExpireInSeconds = s.Data.TwoFactorCodeLifetimeSeconds,
                        });
                    }

                    if (!s.TwoFactorCodes.TryGetValue(user.Id, out var sent) || sent.ExpireAt < DateTime.UtcNow || sent.Code != input.TwoFactorVerificationCode.Trim())
                    {
                        throw LoginFailed("Invalid verification code");
                    }

                    s.TwoFactorCodes.Remove(user.Id);
                }

                return Api.Ok(UserTokens(s, tenant, user));
            }
        });

        // R8: the printed line stands in for the e-mail.
        app.MapPost("/api/TokenAuth/SendTwoFactorAuthCode", async (HttpContext ctx) =>
        {
            var input = await Api.Body<RogerTwoFactorAuthInput>(ctx);
            lock (s.Sync)
            {
                var tenant = s.Tenant(Api.HeaderTenantId(ctx));
                var user = tenant is { IsActive: true } ? tenant.Users.FirstOrDefault(u => u.Id == input.UserId) : null;
                if (user == null)
                {
                    throw new ApiError(400, "Could not send the verification code", "Unknown user or tenant");
                }

                if (!user.TwoFactorProviders.Any(p => Api.Same(p, input.Provider)))
                {
                    throw new ApiError(400, "Could not send the verification code", $"Unknown two factor provider '{input.Provider}'");
                }

                var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
                s.TwoFactorCodes[user.Id] = (code, DateTime.UtcNow.AddSeconds(s.Data.TwoFactorCodeLifetimeSeconds));
                Api.Log($"2FA code {tenant.TenancyName}\\{user.UserName} {code}");
                return Api.Ok(new RogerTwoFactorAuthResponse());
            }
        });

        // R9: the Microsoft token itself cannot be checked here; the provider key must be linked to a user.
        app.MapPost("/api/TokenAuth/ExternalAuthenticate", async (HttpContext ctx) =>
        {
            var input = await Api.Body<RogerExternalAuthenticateInput>(ctx);
            lock (s.Sync)
            {
                var headerTenant = Api.HeaderTenantId(ctx);
                var match = s.Data.Tenants.Where(t => t.IsActive && (headerTenant == null || t.Id == headerTenant))
                    .SelectMany(t => t.Users.Select(u => (Tenant: t, User: u)))
                    .FirstOrDefault(p => !string.IsNullOrEmpty(input.ProviderKey) && p.User.ExternalLogins.GetValueOrDefault(input.AuthProvider ?? "") == input.ProviderKey);
                if (match.User == null || string.IsNullOrEmpty(input.ProviderAccessCode))
                {
                    throw new ApiError(401, "External login failed", $"No user is linked to this {input.AuthProvider} account");
                }

                return Api.Ok(UserTokens(s, match.Tenant, match.User));
            }
        });

        // R10: a browser stand-in plays the Google page; the code is accepted once.
        app.MapPost("/api/TokenAuth/ExternalAuthenticateByAuthorizationCode", async (HttpContext ctx) =>
        {
            var input = await Api.Body<RogerExternalAuthenticateByAuthorizationCodeInput>(ctx);
            lock (s.Sync)
            {
                var tenant = s.Tenant(Api.HeaderTenantId(ctx));
                var why = tenant is not { IsActive: true } ? "Unknown or inactive tenant"
                    : !Api.Same(input.AuthProvider, "Google") ? $"Unsupported provider '{input.AuthProvider}'"
                    : tenant.ClientId("Google") is not { } clientId || clientId != input.ClientId ? "Unknown client id"
                    : string.IsNullOrWhiteSpace(input.AuthorizationCode) ? "Missing authorization code"
                    : !s.UsedAuthorizationCodes.Add(input.AuthorizationCode) ? "The authorization code has already been used"
                    : null;
                var user = why == null ? tenant.Users.FirstOrDefault(u => u.GoogleLogin) : null;
                if (user == null)
                {
                    throw new ApiError(401, "External login failed", why ?? "No user of this tenant signs in with Google");
                }

                return Api.Ok(UserTokens(s, tenant, user));
            }
        });

        // R12: form field RefreshToken (a JSON body is accepted too).
        app.MapPost("/api/TokenAuth/RefreshToken", async (HttpContext ctx) =>
        {
            var refreshToken = ctx.Request.HasFormContentType
                ? (await ctx.Request.ReadFormAsync())["RefreshToken"].ToString()
                : (await Api.Body<RogerDesktopClientRefreshTokenInput>(ctx)).RefreshToken;
            lock (s.Sync)
            {
                var id = s.Tokens.Validate(refreshToken, refresh: true);
                var caller = id?.Kind == Kinds.RogerUser ? s.Resolve(id, out _) : null;
                return caller == null ? throw new ApiError(401, "Invalid refresh token", "The refresh token is invalid or expired")
                    : Api.Ok(UserTokens(s, caller.Tenant, caller.User));
            }
        });

        // R1: no bearer = pairing request; desktop-client bearer = user login request of that client.
        app.MapPost("/api/DesktopClient/Authenticate", async (HttpContext ctx) =>
        {
            var input = await Api.Body<RogerDesktopClientAuthenticateInput>(ctx);
            lock (s.Sync)
            {
                var owner = Api.Bearer(ctx) == null ? null : s.Authorize(ctx, Kinds.DcTenant, Kinds.DcUser);
                if (owner == null && input.Guid == Guid.Empty)
                {
                    throw new ApiError(400, "Your request is not valid!", "Guid is required");
                }

                var request = s.NewDeviceRequest(input.Guid, input.Account, owner);
                var b = Api.BaseUrl(ctx);
                var api = b + (request.IsLogin ? "/api/DesktopClient/Login" : "/api/DesktopClient/Pair");
                return Api.Ok(new RogerDesktopClientAuthenticationResponse
                {
                    DeviceCode = request.DeviceCode,
                    UserCode = request.UserCode,
                    VerificationUriComplete = $"{b}/device?user_code={request.UserCode}",
                    VerificationApiUri = api,
                    VerificationApiUriComplete = $"{api}?UserCode={request.UserCode}",
                    ExpireAt = request.ExpireAt,
                    Interval = s.Data.DeviceCodeIntervalSeconds,
                });
            }
        });

        // R2 / R3: a signed-in user approves the code; UserCode may also come in the query.
        // (Block bodies: an expression-bodied async lambda would bind to RequestDelegate and drop the result.)
        app.MapPost("/api/DesktopClient/Pair", async (HttpContext ctx) =>
        {
            var input = await Api.Body<RogerDesktopClientPairInput>(ctx);
            return ApproveByUser(ctx, s, input.UserCode, login: false);
        });
        app.MapPost("/api/DesktopClient/Login", async (HttpContext ctx) =>
        {
            var input = await Api.Body<RogerDesktopClientLoginInput>(ctx);
            return ApproveByUser(ctx, s, input.UserCode, login: true);
        });

        // The page behind the QR code, approving as the data file's deviceApprover.
        app.MapGet("/device", (HttpContext ctx) =>
        {
            lock (s.Sync)
            {
                var tenant = s.Tenant(s.Data.DeviceApprover?.TenancyName);
                var user = tenant?.Users.FirstOrDefault(u => Api.Same(u.UserName, s.Data.DeviceApprover.UserName));
                var request = s.FindByUserCode(ctx.Request.Query["user_code"]);
                var why = user == null ? "No device approver is configured on this server"
                    : !tenant.IsActive ? $"Tenant {tenant.TenancyName} is not active"
                    : s.Approve(request, tenant, user, "device page");
                var text = why != null ? "Not approved: " + why + "."
                    : request.IsLogin ? $"Approved: the desktop client is signed in as {user.UserName} ({tenant.TenancyName})."
                    : $"Approved: the desktop client is paired with {tenant.Name} ({tenant.TenancyName}).";
                return Results.Content($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Roger device sign-in</title></head>" +
                    $"<body><h1>Roger device sign-in</h1><p>{WebUtility.HtmlEncode(text)}</p></body></html>", "text/html; charset=utf-8", null, why == null ? 200 : 400);
            }
        });

        // R4 (and the unauthenticated R6): one-time exchange of an approved device code.
        app.MapPost("/api/DesktopClient/Token", async (HttpContext ctx) =>
        {
            var input = await Api.Body<DeviceTokenInput>(ctx);
            lock (s.Sync)
            {
                if (input.GrantType != null && input.GrantType != DeviceGrant)
                {
                    throw new ApiError(400, "unsupported_grant_type");
                }

                var request = s.DeviceRequests.FirstOrDefault(r => r.DeviceCode == input.DeviceCode) ?? throw new ApiError(400, "invalid_grant");
                if (request.IsLogin && Api.Bearer(ctx) != null && s.Authorize(ctx, Kinds.DcTenant, Kinds.DcUser).Id.DesktopClientId != request.DesktopClientId)
                {
                    throw new ApiError(400, "invalid_grant");
                }

                if (request.Expired)
                {
                    throw new ApiError(400, "expired_token");
                }

                if (request.Status != "approved")
                {
                    throw new ApiError(400, "authorization_pending");
                }

                s.DeviceRequests.Remove(request);
                var id = new Identity(request.IsLogin ? Kinds.DcUser : Kinds.DcTenant, request.TenantId.Value,
                    request.IsLogin ? request.ApprovedUserId : null, request.DesktopClientId, request.ClientGuid);
                return s.Resolve(id, out _) == null ? throw new ApiError(400, "invalid_grant") : Api.Ok(DesktopClientTokens(s, id));
            }
        });

        // R5
        app.MapPost("/api/DesktopClient/RefreshToken", async (HttpContext ctx) =>
        {
            var input = await Api.Body<RogerDesktopClientRefreshTokenInput>(ctx);
            lock (s.Sync)
            {
                var id = s.Tokens.Validate(input.RefreshToken, refresh: true);
                return id is not { Kind: Kinds.DcTenant or Kinds.DcUser } || s.Resolve(id, out _) == null
                    ? throw new ApiError(401, "Invalid refresh token", "The refresh token is invalid or expired")
                    : Api.Ok(DesktopClientTokens(s, id));
            }
        });

        app.MapGet("/api/services/app/Profile/GetCurrentTenantInfoByDesktopClient", (HttpContext ctx) =>
        {
            lock (s.Sync)
            {
                var t = s.Authorize(ctx).Tenant;
                return Api.Ok(new TenantProfile { Id = t.Id, Name = t.Name, TenancyName = t.TenancyName, Edition = t.Edition });
            }
        });

        app.MapGet("/api/services/app/Profile/GetCurrentUserProfileByDesktopClient", (HttpContext ctx) =>
        {
            lock (s.Sync)
            {
                var u = s.Authorize(ctx, Kinds.RogerUser, Kinds.DcUser).User;
                return Api.Ok(new UserProfile { UserId = u.Id, UserName = u.UserName, Name = u.Name, Surname = u.Surname, EmailAddress = u.EmailAddress });
            }
        });
    }

    static ApiError LoginFailed(string details) => new(401, "Login failed!", details);

    static IResult ApproveByUser(HttpContext ctx, Store s, string userCode, bool login)
    {
        userCode ??= ctx.Request.Query["UserCode"];
        lock (s.Sync)
        {
            var caller = s.Authorize(ctx, Kinds.RogerUser, Kinds.DcUser);
            var request = s.FindByUserCode(userCode);
            var why = request == null || request.IsLogin != login ? "Invalid user code" : s.Approve(request, caller.Tenant, caller.User, login ? "Login" : "Pair");
            return why == null ? Api.Ok(new { }) : throw new ApiError(400, why);
        }
    }

    static RogerAuthenticationTokensResponse UserTokens(Store s, TenantData tenant, UserData user)
    {
        var t = s.Issue(new Identity(Kinds.RogerUser, tenant.Id, user.Id));
        return new RogerAuthenticationTokensResponse
        {
            AccessToken = t.AccessToken,
            EncryptedAccessToken = "",
            ExpireInSeconds = t.ExpireInSeconds,
            RefreshToken = t.RefreshToken,
            RefreshTokenExpireInSeconds = t.RefreshTokenExpireInSeconds,
            UserId = user.Id,
        };
    }

    static DesktopClientTokenResult DesktopClientTokens(Store s, Identity id)
    {
        var t = s.Issue(id);
        return new DesktopClientTokenResult
        {
            AccessToken = t.AccessToken,
            ExpireInSeconds = t.ExpireInSeconds,
            RefreshToken = t.RefreshToken,
            RefreshTokenExpireInSeconds = t.RefreshTokenExpireInSeconds,
            ControlKey = s.Tokens.ControlKey(id.DesktopClientId.Value),
            DesktopClientId = id.DesktopClientId.Value,
            UserId = id.UserId,
            TenantId = id.TenantId,
        };
    }
}
