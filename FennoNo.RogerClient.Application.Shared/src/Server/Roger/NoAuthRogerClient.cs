/*
 * Calls the Roger server's sign-in and token endpoints that need no bearer token: password,
 * external and two-factor authentication, tenant lookup and token refresh. Each public method
 * wraps its request in WithExceptionHandler, posts the input to a fixed path on one lazily created
 * "roger-unauth" named client, and returns the DTO half of the tuple from TryGetRogerDto. That
 * client is shared by every method of an instance, so an Abp-TenantId header set by the
 * tenant-aware overload of GetUnauthenticatedHttpClient stays on it for later calls until another
 * tenant-aware call replaces or removes it.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.Account;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;
using Newtonsoft.Json;

namespace FennoNo.RogerClient.Application.Shared.Server.Roger;

public class NoAuthRogerClient : RogerClientBase, INoAuthRogerClient
{
    /// <summary>
    /// Header name used by the tenant-aware overload; it is stored in the shared client's default
    /// headers, not on a single request.
    /// </summary>
    private const string TenantIdKey = "Abp-TenantId";

    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Created on first use by GetUnauthenticatedHttpClient and then reused for the lifetime of
    /// this instance.
    /// </summary>
    private HttpClient _httpClientUnauthenticated;

    public NoAuthRogerClient(ILogger<NoAuthRogerClient> logger, IHttpClientFactory httpClientFactory) : base(logger)
    {
        _httpClientFactory = httpClientFactory;
    }

    public Task<RogerResponseBase<RogerDesktopClientTokenResponse>> DesktopClient_Token_UnAuthenticated(RogerDesktopClientTokenInput input)
    {
        // The same path string goes to WithExceptionHandler, PostAsync and TryGetRogerDto, so keep
        // all three in step when changing an endpoint.
        return WithExceptionHandler("/api/DesktopClient/Token", async () =>
        {
            var httpClient = GetUnauthenticatedHttpClient();

            // The input is sent as a UTF-8 JSON body; the response is disposed when the lambda
            // returns, after TryGetRogerDto has finished reading it.
            using var response = await httpClient.PostAsync("/api/DesktopClient/Token", new StringContent(JsonConvert.SerializeObject(input), Encoding.UTF8, "application/json")).ConfigureAwait(false);

            // Only the DTO is used; the first tuple element is discarded.
            var (_, dto) = await TryGetRogerDto<RogerDesktopClientTokenResponse>(response, "/api/DesktopClient/Token").ConfigureAwait(false);

            return dto;
        });
    }

    public Task<RogerResponseBase<RogerAuthenticationTokensResponse>> TokenAuth_ExternalAuthenticate(RogerExternalAuthenticateInput input, int? tenantId = null)
    {
        return WithExceptionHandler("/api/TokenAuth/ExternalAuthenticate", async () =>
        {
            // A null tenantId clears any tenant header left by an earlier call, while a value such
            // as 12 sends Abp-TenantId: 12.
            var httpClient = GetUnauthenticatedHttpClient(tenantId);

            using var response = await httpClient.PostAsync("/api/TokenAuth/ExternalAuthenticate", new StringContent(JsonConvert.SerializeObject(input), Encoding.UTF8, "application/json")).ConfigureAwait(false);

            var (_, dto) = await TryGetRogerDto<RogerAuthenticationTokensResponse>(response, "/api/TokenAuth/ExternalAuthenticate").ConfigureAwait(false);

            return dto;
        });
    }

    public Task<RogerResponseBase<RogerAuthenticationTokensResponse>> TokenAuth_ExternalAuthenticateByAuthorizationCode(RogerExternalAuthenticateByAuthorizationCodeInput input, int tenantId)
    {
        return WithExceptionHandler("/api/TokenAuth/ExternalAuthenticateByAuthorizationCode", async () =>
        {
            // tenantId is a non-nullable int here, so this endpoint always carries the tenant
            // header.
            var httpClient = GetUnauthenticatedHttpClient(tenantId);

            using var response = await httpClient.PostAsync("/api/TokenAuth/ExternalAuthenticateByAuthorizationCode", new StringContent(JsonConvert.SerializeObject(input), Encoding.UTF8, "application/json")).ConfigureAwait(false);

            var (_, dto) = await TryGetRogerDto<RogerAuthenticationTokensResponse>(response, "/api/TokenAuth/ExternalAuthenticateByAuthorizationCode").ConfigureAwait(false);

            return dto;
        });
    }

    public Task<RogerResponseBase<IsTenantAvailableResponse>> Account_IsTenantAvailable(IsTenantAvailableInput input)
    {
        return WithExceptionHandler("/api/services/app/Account/IsTenantAvailableByDesktopClient", async () =>
        {
            // The parameterless overload leaves the default headers untouched, so a tenant header
            // set by a previous tenant-aware call is still sent.
            var httpClient = GetUnauthenticatedHttpClient();

            using var response = await httpClient.PostAsync("/api/services/app/Account/IsTenantAvailableByDesktopClient", new StringContent(JsonConvert.SerializeObject(input), Encoding.UTF8, "application/json")).ConfigureAwait(false);

            var (_, dto) = await TryGetRogerDto<IsTenantAvailableResponse>(response, "/api/services/app/Account/IsTenantAvailableByDesktopClient").ConfigureAwait(false);

            return dto;
        });
    }

    public Task<RogerResponseBase<RogerAuthenticationTokensResponse>> TokenAuth_Authenticate(RogerAuthenticateInput input, int? tenantId = null)
    {
        return WithExceptionHandler("/api/TokenAuth/Authenticate", async () =>
        {
            var httpClient = GetUnauthenticatedHttpClient(tenantId);

            using var response = await httpClient.PostAsync("/api/TokenAuth/Authenticate", new StringContent(JsonConvert.SerializeObject(input), Encoding.UTF8, "application/json")).ConfigureAwait(false);

            var (_, dto) = await TryGetRogerDto<RogerAuthenticationTokensResponse>(response, "/api/TokenAuth/Authenticate").ConfigureAwait(false);

            return dto;
        });
    }

    public Task<RogerResponseBase<RogerTwoFactorAuthResponse>> TokenAuth_SendTwoFactorAuthCode(RogerTwoFactorAuthInput input, int? tenantId = null)
    {
        return WithExceptionHandler("/api/TokenAuth/SendTwoFactorAuthCode", async () =>
        {
            var httpClient = GetUnauthenticatedHttpClient(tenantId);

            using var response = await httpClient.PostAsync("/api/TokenAuth/SendTwoFactorAuthCode", new StringContent(JsonConvert.SerializeObject(input), Encoding.UTF8, "application/json")).ConfigureAwait(false);

            var (_, dto) = await TryGetRogerDto<RogerTwoFactorAuthResponse>(response, "/api/TokenAuth/SendTwoFactorAuthCode").ConfigureAwait(false);

            return dto;
        });
    }

    public Task<RogerResponseBase<RogerAuthenticationTokensResponse>> TokenAuth_RefreshToken(RogerDesktopClientRefreshTokenInput input)
    {
        return WithExceptionHandler("/api/TokenAuth/RefreshToken", async () =>
        {
            var httpClient = GetUnauthenticatedHttpClient();

            // This endpoint takes a form body with one field instead of JSON; a token of abc is
            // sent as RefreshToken=abc, and no other member of the input is sent.
            var values = new Dictionary<string, string>
            {
                { "RefreshToken", input.RefreshToken },
            };

            using var response = await httpClient.PostAsync("/api/TokenAuth/RefreshToken", new FormUrlEncodedContent(values)).ConfigureAwait(false);

            var (_, dto) = await TryGetRogerDto<RogerAuthenticationTokensResponse>(response, "/api/TokenAuth/RefreshToken").ConfigureAwait(false);

            return dto;
        });
    }

    public Task<RogerResponseBase<RogerDesktopClientTokenResponse>> DesktopClient_RefreshToken(RogerDesktopClientRefreshTokenInput input)
    {
        return WithExceptionHandler("/api/DesktopClient/RefreshToken", async () =>
        {
            var httpClient = GetUnauthenticatedHttpClient();

            // Unlike TokenAuth_RefreshToken, the whole input object is serialized here as JSON.
            using var response = await httpClient.PostAsync("/api/DesktopClient/RefreshToken", new StringContent(JsonConvert.SerializeObject(input), Encoding.UTF8, "application/json")).ConfigureAwait(false);

            var (_, dto) = await TryGetRogerDto<RogerDesktopClientTokenResponse>(response, "/api/DesktopClient/RefreshToken").ConfigureAwait(false);

            return dto;
        });
    }

    private HttpClient GetUnauthenticatedHttpClient()
    {
        // ??= creates the named client only while the field is still null.
        return _httpClientUnauthenticated ??= _httpClientFactory.CreateClient("roger-unauth");
    }

    private HttpClient GetUnauthenticatedHttpClient(int? tenantId)
    {
        var client = GetUnauthenticatedHttpClient();

        // Removing first keeps at most one value, since Add on its own would append a second value
        // beside one set by an earlier call.
        client.DefaultRequestHeaders.Remove(TenantIdKey);

        // With null the header stays removed, so the request goes out without a tenant.
        if (tenantId is not null)
        {
            client.DefaultRequestHeaders.Add(TenantIdKey, tenantId.Value.ToString());
        }

        return client;
    }
}
