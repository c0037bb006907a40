using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Application.Shared.Authorization;

/// <summary>
/// The interface is used to get authorization token of required provider
/// </summary>
public interface IAuthenticationProvider
{
	/// <summary>
	/// Get authorization result to mentioned provider
	/// </summary>
	/// <returns> Authorization result which contains access/refresh token, like information for 
	/// external authorization providers (Google, Outlook ...) and  information about tenant</returns>
	Task<RogerResponseBase<RogerAuthenticationTokensResponse>> GetAuthorizationResultAsync(
		AuthorizationProviderType providerType,
		bool interactively,
		bool silentWayOnly = false,
		int? tenantId = null);

	/// <summary>
	/// Log out user from mentioned provider
	/// </summary>
	Task SignOutAsync(AuthorizationProviderType providerType);

	/// <summary>
	/// Determine whether the mentioned provider is available for authentication
	/// </summary>
	/// <returns>True if provider is available</returns>
	bool IsAvailable(AuthorizationProviderType providerType);

	/// <summary>
	/// Takes only a provider type and no token, so the tokens sent come from state held by the
	/// implementation.
	/// </summary>
	Task SendExternalProviderTokensToServer(AuthorizationProviderType providerType);
}
