/*
 * Signs a user in with a username, a password and an optional two-factor code through a Roger
 * client that needs no prior authorization. On full success it stores the returned tokens in the
 * token manager under the Roger user reference. GetAuthorizationResult returns null when input is
 * missing or the server call fails, and on a failed call it also raises AuthenticationFailed with
 * a cleaned message. When the server asks for two-factor verification, the response is returned
 * without saving tokens. SendTwoFactorCode can then request a code, and a second call with
 * verificationCode completes the sign-in.
 */
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Agent.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.RestApi;
using FennoNo.RogerClient.Application.Shared.Server.Roger;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;

namespace FennoNo.RogerClient.Agent.Shared.Authorization.FennoNo;

public class FennoNoAuthenticationProvider : IFennoNoAuthenticationProvider
{
    private readonly INoAuthRogerClient _noAuthRogerClient;
    private readonly ILogger<FennoNoAuthenticationProvider> _logger;
    private readonly ITokenManager _tokenManager;
    /// <summary>
    /// Set to true by the constructor and never changed inside this class.
    /// </summary>
    public bool IsAvailable { get; set; }

    public event EventHandler<AuthenticationFailedEventArgs>? AuthenticationFailed;

    public FennoNoAuthenticationProvider(ILogger<FennoNoAuthenticationProvider> logger, INoAuthRogerClient noAuthRogerClient, ITokenManager tokenManager)
    {
        _logger = logger;
        _noAuthRogerClient = noAuthRogerClient;
        _tokenManager = tokenManager;
        IsAvailable = true;
    }

    public async Task<RogerResponseBase<RogerAuthenticationTokensResponse>?> GetAuthorizationResult(
        int? tenantId,
        string username,
        string password,
        string? verificationCode = null)
    {
        // A null tenant or a blank username or password returns null without contacting the server
        // and without raising AuthenticationFailed.
        if (tenantId == null || string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            return null;
        }

        RogerAuthenticateInput authenticateInput = new RogerAuthenticateInput
        {
            UserNameOrEmailAddress = username,
            Password = password,
            TwoFactorVerificationCode = verificationCode
        };
        RogerResponseBase<RogerAuthenticationTokensResponse> authenticationResult = await _noAuthRogerClient.TokenAuth_Authenticate(authenticateInput, tenantId);

        if (false == authenticationResult.Success)
        {
            // For example, message "Invalid user" with null details gives "Invalid user. ", which
            // the trims below reduce to "Invalid user". If both parts are null, ". " becomes an
            // empty string.
            var errorMessage = authenticationResult.Error?.Message + ". " + authenticationResult.Error?.Details;
            AuthenticationFailed?.Invoke(this, new AuthenticationFailedEventArgs(errorMessage.Trim().Trim('.')));

            _logger.LogWarning(LogEvents.Login, "Authentication failed [Message={Message}, Detail={Detail}]", authenticationResult.Error?.Message, authenticationResult.Error?.Details);

            return null;
        }

        // Result is treated as non-null once Success is true.
        if (authenticationResult.Result!.RequiresTwoFactorVerification)
        {
            _logger.LogTrace(LogEvents.Login, "Two factor authentication is required");

            // Tokens are deliberately not stored yet, because the sign-in is incomplete until the
            // verification code is supplied.
            return authenticationResult;
        }

        _logger.LogTrace(LogEvents.Login, "Authentication was successfull");

        var token = new Token
        {
            AccessToken = authenticationResult.Result!.AccessToken!,
            RefreshToken = authenticationResult.Result.RefreshToken!,
            ExpiresIn = authenticationResult.Result.ExpireInSeconds,
            RefreshTokenExpireIn = authenticationResult.Result.RefreshTokenExpireInSeconds
        };
        // Passing saveToSettings true asks the token manager to persist the token as well as hold
        // it.
        _tokenManager.AddToken(token, Reference.RogerUser, saveToSettings: true);

        return authenticationResult;
    }

    /// <summary>
    /// No server call is made; sign-out completes immediately.
    /// </summary>
    public Task SignOut() => Task.CompletedTask;


    public async Task<(bool Success, string ErrorMessage)> SendTwoFactorCode(long userId, string provider, int? tenantId = default)
    {
        RogerTwoFactorAuthInput twoFactorAuthInput = new RogerTwoFactorAuthInput
        {
            Provider = provider,
            UserId = userId
        };

        RogerResponseBase<RogerTwoFactorAuthResponse> result = await _noAuthRogerClient.TokenAuth_SendTwoFactorAuthCode(twoFactorAuthInput, tenantId);

        // Joined like the failure message above but without trimming, so a successful call with no
        // Error still yields ". " as the message.
        return (result.Success, result.Error?.Message + ". " + result.Error?.Details);
    }
}
