using FennoNo.RogerClient.Agent.Shared.Events;
using FennoNo.RogerClient.Agent.Shared.Services.FallbackPrinting;
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.Models;
using System;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Agent.Shared.Services.Sessions;

/// <summary>
/// Holds the signed-in user's profile and the fallback printing profiles, and raises login and
/// logout request and completion events.
/// </summary>
public interface IUserSessionManager
{
    event EventHandler<UserLoggedInEventArgs> UserLoggedIn;
    event EventHandler<UserLogoutedEventArgs> UserLogouted;
    event EventHandler<UserLoginRequestEventArgs> UserLoginRequest;
    event EventHandler<UserLogoutRequestEventArgs> UserLogoutRequest;
    UserProfile UserProfile { get; }
    IFallbackPrintingProfileManager FallbackPrintingProfileManager { get; }


    /// <summary>
    /// silentWayOnly and isSingleSignOn default to false and tenantId is optional; the flag reports
    /// whether login succeeded.
    /// </summary>
    Task<bool> LoginRequestAsync(
        AuthorizationProviderType providerType,
        bool interactively,
        bool silentWayOnly = false,
        bool isSingleSignOn = false,
        int? tenantId = null
    );

    Task<bool> LogoutAsync(AuthorizationProviderType providerType);

    bool IsUserSigned();

    void SaveUserProfile(UserProfile userProfile);
    void RaiseUserLoggedInEvent();
    /// <summary>
    /// Takes a nullable provider type, while GetAuthorizationProvider returns a non-nullable one.
    /// </summary>
    void SaveAuthorizationProvider(AuthorizationProviderType? authorizationProviderType);

    AuthorizationProviderType GetAuthorizationProvider();

    Task ConnectRequestAsync(AuthorizationProviderType providerType);
}
