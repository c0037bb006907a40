/*
 * Reads tenant customization from the server with the client's tenant token, through
 * RogerApiClient.SendAsync, which throws on any refused or failed call.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace FennoNo.RogerClient.Application.Shared.RestApi.TenantCustomization;

public class TenantCustomizationApi : RogerApiClient, ITenantCustomizationApi
{
    public TenantCustomizationApi(ILogger<TenantCustomizationApi> logger, IHttpClientFactory httpClientFactory) : base(logger, httpClientFactory)
    {
    }

    public Task GetTenantLogo()
        => SendAsync<object>(HttpMethod.Get, "/api/services/app/TenantCustomization/GetTenantLogo", null, Reference.Tenant);

    /// <summary>
    /// A non-null tenantId is sent as the Abp-TenantId header; null sends no such header.
    /// </summary>
    public Task<int> GetThemeIndexAsync(int? tenantId)
        => SendAsync<int>(HttpMethod.Get, "/api/services/app/TenantCustomization/GetThemeIndex", null, Reference.Tenant, tenantId);
}
