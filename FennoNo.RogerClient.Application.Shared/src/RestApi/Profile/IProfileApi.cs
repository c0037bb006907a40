/*
 * Fetches the tenant profile and the user profile, each through its own async call.
 */
using FennoNo.RogerClient.Application.Shared.Models;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Application.Shared.RestApi.Profile;

public interface IProfileApi
{
	Task<TenantProfile> GetTenantProfileAsync();
	Task<UserProfile> GetUserProfileAsync();
}
