/*
 * External login request: provider name, authorization code, client id and redirect URI for the
 * code exchange.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;

public class RogerExternalAuthenticateByAuthorizationCodeInput
{
    public string AuthProvider { get; set; }

    public string AuthorizationCode { get; set; }

    public string ClientId { get; set; }

    public string RedirectUri { get; set; }
}
