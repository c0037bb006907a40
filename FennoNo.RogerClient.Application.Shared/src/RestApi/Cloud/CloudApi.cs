using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using FennoNo.RogerClient.Application.Shared.RestApi.PrintableJobs;
using Microsoft.Extensions.Logging;

namespace FennoNo.RogerClient.Application.Shared.RestApi.Cloud;

/// <summary>
/// The user's cloud-storage tokens kept by the server: Google tokens are fetched from it,
/// Microsoft tokens are handed to it.
/// </summary>
public class CloudApi : RogerApiClient
{
    public CloudApi(ILogger<CloudApi> logger, IHttpClientFactory httpClientFactory) : base(logger, httpClientFactory)
    {
    }

    public Task<CloudTokenResult> GetAccessTokenByDesktopClientAsync(GetAccessTokenInput input)
    {
        return SendAsync<CloudTokenResult>(HttpMethod.Post, "/api/services/app/Cloud/GetAccessTokenByDesktopClient", input, Reference.User);
    }

    public Task SetTokenByDesktopClient(SetTokenCloudInput input)
    {
        return SendAsync<object>(HttpMethod.Post, "/api/services/app/Cloud/SetTokenByDesktopClient", input, Reference.User);
    }
}

public class GetAccessTokenInput
{
    public string ProviderName { get; set; }

    public string ClientId { get; set; }
}

public class CloudTokenResult
{
    public string AccessToken { get; set; }

    public string RefreshToken { get; set; }

    public DateTimeOffset ExpireTime { get; set; }
}

/// <summary>
/// Both expiries are Unix times in seconds.
/// </summary>
public class SetTokenCloudInput
{
    public string AccessToken { get; set; }

    public string RefreshToken { get; set; }

    public JobLocation Cloud { get; set; }

    public long ExpiresIn { get; set; }

    public long ExtExpireIn { get; set; }

    public string TokenType { get; set; }

    public IEnumerable<string> Scopes { get; set; }

    public string OpenIdToken { get; set; }
}
