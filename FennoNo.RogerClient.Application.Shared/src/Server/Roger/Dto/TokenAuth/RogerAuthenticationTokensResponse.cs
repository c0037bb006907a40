/*
 * Login answer: access and encrypted access tokens, lifetimes in seconds, refresh token,
 * activation and two-factor flags, user id and two-factor provider names.
 */
using System.Collections.Generic;

namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;

public class RogerAuthenticationTokensResponse
{
    public string AccessToken { get; set; }

    public string EncryptedAccessToken { get; set; }

    public int ExpireInSeconds { get; set; }

    public bool WaitingForActivation { get; set; }

    public string RefreshToken { get; set; }

    public int RefreshTokenExpireInSeconds { get; set; }

    public bool RequiresTwoFactorVerification { get; set; }

    public long UserId { get; set; }

    public IList<string> TwoFactorAuthProviders { get; set; }
}
