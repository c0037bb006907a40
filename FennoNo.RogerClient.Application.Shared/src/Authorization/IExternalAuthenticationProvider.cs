using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Application.Shared.Authorization;

/// <summary>
/// IsAvailable has a public setter, so any holder of this interface can switch the provider on or
/// off.
/// </summary>
public interface IExternalAuthenticationProvider
{
	/// <summary>
	/// Gets value which shows that this provider is available for authentication
	/// </summary>
	bool IsAvailable { get; set; }

	/// <summary>
	/// Takes no arguments, so the tokens sent come from the provider's own state.
	/// </summary>
	Task SendTokensToServerAsync();

	/// <summary>
	/// Get authorization result to mentioned provider
	/// </summary>
	/// <returns> Authorization result which contains access/refresh token, like information for 
	/// external authorization providers (Google, Outlook ...) and  information about tenant</returns>
	Task<RogerResponseBase<RogerAuthenticationTokensResponse>> GetAuthorizationResult(
		bool forcePromptAccount = false,
		bool silentWayOnly = false,
		int? tenantId = null,
		string username = null,
		string password = null);

	/// <summary>
	/// Log out user from mentioned provider
	/// </summary>
	Task SignOut();
}
