using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;
using Microsoft.Extensions.Logging;

namespace FennoNo.RogerClient.Application.Shared.RestApi.Authentication;

/// <summary>
/// Device-code sign-in (QR): asks for a user code, then polls for the token. A user sign-in to the
/// paired client is authorized with the client's tenant token; a tenant pairing goes out without
/// any token.
/// </summary>
public class AuthenticationApi : RogerApiClient
{
    public AuthenticationApi(ILogger<AuthenticationApi> logger, IHttpClientFactory httpClientFactory) : base(logger, httpClientFactory)
    {
    }

    public Task<AuthenticateResponse> AuthenticateAsync(Reference reference, Guid appId, string account, int? tenantId, bool requestPairLogin, CancellationToken cancellationToken)
    {
        var input = new RogerDesktopClientAuthenticateInput
        {
            Guid = appId,
            Account = string.IsNullOrEmpty(account) ? Environment.UserDomainName + "\\" + Environment.UserName : account,
            ShortTokenExpiration = false
        };

        Logger.LogTrace(LogEvents.QrCode, "Requesting device code | Reference={Reference}, PairLogin={PairLogin}", reference, requestPairLogin);
        return SendAsync<AuthenticateResponse>(HttpMethod.Post, WellKnownRogerEndpoints.DesktopClientAuthenticate, input,
            reference == Reference.User ? Reference.Tenant : null, tenantId, cancellationToken);
    }

    /// <summary>
    /// Returns the raw reply: the caller tells a pending authorization from a token by its status
    /// and body.
    /// </summary>
    public Task<HttpResponseMessage> GetTokenAsync(TokenRequest request, CancellationToken cancellationToken)
    {
        return SendRawAsync(HttpMethod.Post, WellKnownRogerEndpoints.DesktopClientToken, request,
            request.Reference == Reference.User ? Reference.Tenant : null, WellKnownHttpClients.RogerPollingToken, null, cancellationToken);
    }
}
