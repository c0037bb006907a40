using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Models;
using System.Threading.Tasks;
using FennoNo.RogerClient.Agent.Shared.Events;
using FennoNo.RogerClient.Agent.Shared.Services.FallbackPrinting;

namespace FennoNo.RogerClient.Agent.Shared.Services.Sessions
{
    public interface IUserSessionManager
    {
        event EventHandler<UserLoggedInEventArgs> UserLoggedIn;
        event EventHandler<UserLogoutedEventArgs> UserLogouted;
        event EventHandler<UserLoginRequestEventArgs> UserLoginRequest;
        event EventHandler<UserLogoutRequestEventArgs> UserLogoutRequest;

        UserProfile UserProfile { get; }

        IFallbackPrintingProfileManager FallbackPrintingProfileManager { get; }

        /// <summary>
        /// Loads the stored user profile and the cached fallback printer profiles from secure
        /// storage.
        /// </summary>
        void Initialize();

        /// <summary>
        /// True while a user profile is held in memory; it does not check whether any token is
        /// still valid.
        /// </summary>
        bool IsUserSigned();

        Task ConnectRequestAsync(AuthorizationProviderType providerType);

        /// <summary>
        /// Makes a login request. Any login subscriber can handle this requests in order to start login process.
        /// </summary>
        /// <param name="interactively">Determines that authentication should be done interactively
        /// in case that silent authentication fails. Otherwise no interaction is done and only
        /// silent authentication is performed.</param>
        /// <param name="silentWayOnly">Determines that only silent authentication is performed.
        /// Otherwise interactive authentication is performed too if silent authentication fails.</param>
        Task<bool> LoginRequestAsync(AuthorizationProviderType providerType, bool interactively, bool silentWayOnly = false, bool isSingleSignOn = false, int? tenantId = null);

        /// <summary>
        /// Passing Unknown makes the implementation use the stored provider, and it returns false when
        /// none is stored.
        /// </summary>
        Task<bool> LogoutAsync(AuthorizationProviderType providerType);

        void SaveUserProfile(UserProfile userProfile);

        void RaiseUserLoggedInEvent();

        AuthorizationProviderType GetAuthorizationProvider();
        
        /// <summary>
        /// Passing null stores a null value, and GetAuthorizationProvider then reports Unknown.
        /// </summary>
        void SaveAuthorizationProvider(AuthorizationProviderType? authorizationProviderType);
        
    }
}
