/*
 * Declares the contract for signing a user in to FennoNo with tenant, user name, password and
 * verification code, signing out, and requesting a two-factor code. Failures are announced through
 * the AuthenticationFailed event.
 */
using FennoNo.RogerClient.Agent.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;
using System;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Agent.Shared.Authorization.FennoNo;

public interface IFennoNoAuthenticationProvider
{
    event EventHandler<AuthenticationFailedEventArgs> AuthenticationFailed;

    /// <summary>
    /// verificationCode defaults to null, so callers may leave it out.
    /// </summary>
    Task<RogerResponseBase<RogerAuthenticationTokensResponse>> GetAuthorizationResult(
        int? tenantId,
        string username,
        string password,
        string verificationCode = null
    );

    Task SignOut();

    bool IsAvailable { get; set; }

    /// <summary>
    /// tenantId defaults to null.
    /// </summary>
    Task<(bool Success, string ErrorMessage)> SendTwoFactorCode(long userId, string provider, int? tenantId = null);
}
