/*
 * Declares Roger server calls for fetching and refreshing desktop client tokens, password,
 * external and two-factor sign-in, token refresh and tenant availability checks, each returning
 * its result wrapped in RogerResponseBase.
 */
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.Account;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Application.Shared.Server.Roger;

public interface INoAuthRogerClient
{
	public Task<RogerResponseBase<RogerDesktopClientTokenResponse>> DesktopClient_Token_UnAuthenticated(RogerDesktopClientTokenInput input);
	public Task<RogerResponseBase<RogerDesktopClientTokenResponse>> DesktopClient_RefreshToken(RogerDesktopClientRefreshTokenInput input);


	/// <summary>
	/// The tenant id is optional here, on Authenticate and on SendTwoFactorAuthCode, but must be
	/// given for the authorization-code call.
	/// </summary>
	public Task<RogerResponseBase<RogerAuthenticationTokensResponse>> TokenAuth_ExternalAuthenticate(RogerExternalAuthenticateInput input, int? tenantId = null);
	public Task<RogerResponseBase<RogerAuthenticationTokensResponse>> TokenAuth_ExternalAuthenticateByAuthorizationCode(RogerExternalAuthenticateByAuthorizationCodeInput input, int tenantId);
	public Task<RogerResponseBase<RogerAuthenticationTokensResponse>> TokenAuth_Authenticate(RogerAuthenticateInput input, int? tenantId = null);
	public Task<RogerResponseBase<RogerTwoFactorAuthResponse>> TokenAuth_SendTwoFactorAuthCode(RogerTwoFactorAuthInput input, int? tenantId = null);
	/// <summary>
	/// Takes the desktop client refresh input yet returns authentication tokens, not a desktop
	/// client token response.
	/// </summary>
	public Task<RogerResponseBase<RogerAuthenticationTokensResponse>> TokenAuth_RefreshToken(RogerDesktopClientRefreshTokenInput input);
	public Task<RogerResponseBase<IsTenantAvailableResponse>> Account_IsTenantAvailable(IsTenantAvailableInput input);
}
