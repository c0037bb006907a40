/*
 * Read-only refresh token, settable access token, and an async call getting tokens by refresh
 * token.
 */
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Application.Shared.RestApi;

public interface IInstallTokenProvider
{
	string RefreshToken { get; }
	string AccessToken { get; set; }
	Task<RogerAuthenticationTokensResponse> GetAccessTokenByRefreshToken();
}
