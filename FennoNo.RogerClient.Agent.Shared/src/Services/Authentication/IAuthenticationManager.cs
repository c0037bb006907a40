/*
 * Contract for authenticating a tenant and a user, turning tokens into profiles, and announcing
 * progress. Tenant and user authentication each have a started and a finished event, and errors go
 * through OnAuthenticationError.
 */
using FennoNo.RogerClient.Agent.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.Models;
using System;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Agent.Shared.Services.Authentication;

public interface IAuthenticationManager
{
    /// <summary>
    /// The returned identity comes with the success flag and may differ from the one passed in.
    /// </summary>
    Task<(bool success, TenantIdentity tenantIdentity)> TryAuthenticateTenant(TenantIdentity tenantIdentity);

    /// <summary>
    /// silentWayOnly defaults to false and tenantId to null; the profile comes back with the
    /// success flag.
    /// </summary>
    Task<(bool success, UserProfile userProfile)> TryAuthenticateUserAsync(
        AuthorizationProviderType providerType,
        TenantIdentity tenantIdentity,
        bool interactively,
        bool silentWayOnly = false,
        int? tenantId = null
    );

    Task<UserProfile> SetUserTokensAsync(Token token);

    /// <summary>
    /// A tenant token yields a TenantProfile, as a user token yields a UserProfile above.
    /// </summary>
    Task<TenantProfile> SetTenantTokensAsync(Token token);
    event EventHandler<AuthenticationStartedEventArgs> AuthenticationStarted;
    event EventHandler<AuthenticationFinishedEventArgs> AuthenticationFinished;
    event EventHandler<TenantAuthenticationStartedEventArgs> TenantAuthenticationStarted;
    event EventHandler<TenantAuthenticationFinishedEventArgs> TenantAuthenticationFinished;
    event EventHandler<AuthenticationFailedEventArgs> OnAuthenticationError;
}
