/*
 * External login request: provider name, provider key, provider access code and a nullable single
 * sign-in flag.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;

public class RogerExternalAuthenticateInput
{
    public string AuthProvider { get; set; }
    public string ProviderKey { get; set; }
    public string ProviderAccessCode { get; set; }
    public bool? SingleSignIn { get; set; }
}
