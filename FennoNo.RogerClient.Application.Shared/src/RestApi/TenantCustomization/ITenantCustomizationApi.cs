/*
 * Loads the tenant logo and returns a theme index for an optional tenant id.
 */
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Application.Shared.RestApi.TenantCustomization;

public interface ITenantCustomizationApi 
{
	Task GetTenantLogo();
	Task<int> GetThemeIndexAsync(int? tenantId);
}
