using System.Net.Http;
using System.Threading.Tasks;
using FennoNo.RogerClient.Application.Shared.Models;
using Microsoft.Extensions.Logging;

namespace FennoNo.RogerClient.Application.Shared.RestApi.Profile;

/// <summary>
/// The tenant profile is read with the client's tenant token, the user profile with the user's
/// token.
/// </summary>
public class ProfileApi : RogerApiClient, IProfileApi
{
    public ProfileApi(ILogger<ProfileApi> logger, IHttpClientFactory httpClientFactory) : base(logger, httpClientFactory)
    {
    }

    public Task<TenantProfile> GetTenantProfileAsync()
        => SendAsync<TenantProfile>(HttpMethod.Get, WellKnownRogerEndpoints.GetCurrentTenantInfo, null, Reference.Tenant);

    public Task<UserProfile> GetUserProfileAsync()
        => SendAsync<UserProfile>(HttpMethod.Get, "/api/services/app/Profile/GetCurrentUserProfileByDesktopClient", null, Reference.User);
}
