/*
 * Holds the signed-in user's profile and the authorization provider used for that login, and
 * persists both in secure storage under "UserProfile" and "AuthorizationProvider". Initialize
 * restores these from storage without raising any event. Login authenticates through the
 * authentication manager, stores the profile and provider, then raises UserLoggedIn and publishes
 * an event. Logout signs out externally where needed, removes cached tokens, clears storage and
 * raises the matching events. The constructor wires token, server-state and tenant changes to an
 * automatic logout, and pairs incoming fallback printer events with the current profile.
 */
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Application.Shared;
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Events.Extensions;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.RestApi;
using FennoNo.RogerClient.Application.Shared.SecureStorage;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using FennoNo.RogerClient.Agent.Shared.Authorization.DesktopClient;
using FennoNo.RogerClient.Agent.Shared.Services.Authentication;
using Serilog;
using FennoNo.RogerClient.Agent.Shared.Events;
using FennoNo.RogerClient.Agent.Shared.Services.FallbackPrinting;

namespace FennoNo.RogerClient.Agent.Shared.Services.Sessions
{
    public class UserSessionManager : IUserSessionManager
    {
        private readonly ILogger<UserSessionManager> _logger;
        private readonly IStorage _secureUserStorage;
        private readonly IAuthenticationManager _authenticationManager;
        private readonly ITokenManager _tokenManager;
        private readonly IHealthCheckService _healthCheckService;
        private readonly IAuthenticationProvider _authenticationProvider;
        private readonly IEventManager _eventManager;
        private readonly IAgentTenantManager _agentTenantManager;
        /// <summary>
        /// Shared by GetAuthorizationProvider and SaveAuthorizationProvider, so a saved enum name
        /// is read back under the same key.
        /// </summary>
        private const string AuthorizationProviderKey = "AuthorizationProvider";

        /// <summary>
        /// A null value means no user is signed in; IsUserSigned checks only this.
        /// </summary>
        public UserProfile UserProfile { get; private set; }
        public IFallbackPrintingProfileManager FallbackPrintingProfileManager { get; private set; }

        public event EventHandler<UserLoggedInEventArgs> UserLoggedIn;
        public event EventHandler<UserLogoutedEventArgs> UserLogouted;
        public event EventHandler<UserLoginRequestEventArgs> UserLoginRequest;
        public event EventHandler<UserLogoutRequestEventArgs> UserLogoutRequest;
        /// <summary>
        /// Groups setting UserProfile with persisting both the profile and the provider, so login
        /// and logout write them as one step. UserLoggedIn handlers run while this lock is held.
        /// </summary>
        private readonly object _lock = new object();

        public UserSessionManager(ILogger<UserSessionManager> logger, IStorage secureUserStorage, IAuthenticationManager authenticationManager, ITokenManager tokenManager, IHealthCheckService healthCheckService, IAuthenticationProvider authenticationProvider, IEventManager eventManager, IDesktopClientAuthenticationProvider desktopClientAuthenticationProvider, IFallbackPrintingProfileManager fallbackPrintingProfileManager, IAgentTenantManager agentTenantManager)
        {
            _authenticationManager = authenticationManager;
            _tokenManager = tokenManager;
            _secureUserStorage = secureUserStorage;
            _logger = logger;
            _healthCheckService = healthCheckService;
            _authenticationProvider = authenticationProvider;
            _eventManager = eventManager;
            _agentTenantManager = agentTenantManager;
            FallbackPrintingProfileManager = fallbackPrintingProfileManager;
            // Every stored fallback printer is paired with whichever profile is current at that
            // moment, which may be null if no user is signed in.
            _eventManager.Subscribe<StoreFallbackPrinterProfileEventData>(OnStoreFbPrinter);

            // A profile change from the desktop client overwrites the in-memory and stored profile
            // directly. It does not raise UserLoggedIn or touch the stored provider.
            desktopClientAuthenticationProvider.UserProfileChanged += (sender, args) =>
            {
                _logger.LogEvent<UserSessionManager, UserProfileChangedEventArgs>(LogLevel.Trace);
                SaveUserProfile(args.UserProfile);
            };

            // Token invalidation, a server state other than TenantConfigured and a cleared tenant
            // identity all lead to the same fire-and-forget logout.
            tokenManager.TokenInvalidated += (sender, args) =>
            {
                _logger.LogEvent<UserSessionManager, TokenInvalidatedEventData>(LogLevel.Trace);
                OnTenantUnlinked();
            };

            _healthCheckService.ServerInfoChanged += (sender, serverInfoEvent) =>
            {
                _logger.LogEvent<UserSessionManager, ServerInfoChangedEventArgs>(LogLevel.Trace);

                // Any server state other than TenantConfigured triggers a logout, including states
                // reported while no user is signed in.
                if (serverInfoEvent.ServerInfo.State != AuthenticationState.TenantConfigured)
                {
                    OnTenantUnlinked();
                }
            };

            agentTenantManager.TenantIdentityChanged += (sender, e) =>
            {
                _logger.LogEvent<UserSessionManager, TenantIdentityChangedEventArgs>(LogLevel.Trace);
                // Only a cleared identity logs out. Switching to another non-null identity does
                // not.
                if (e.TenantIdentity == null)
                {
                    OnTenantUnlinked();
                }
            };
        }

        private void OnStoreFbPrinter(StoreFallbackPrinterProfileEventData e)
        {
            FallbackPrintingProfileManager.SaveFbPrinterProfiles(new UserPrinterCache(UserProfile, e.FbPrinterData));
        }

        private void OnTenantUnlinked()
        {
            // LogoutAsync is not awaited, and errors from the task go to the logger through
            // ContinueOnException. If no provider is stored, the call resolves to Unknown and
            // LogoutAsync returns false without doing anything.
            LogoutAsync(GetAuthorizationProvider()).ContinueOnException(e => _logger.LogError(LogEvents.Logout, e, "Logout finished with error")).ConfigureAwait(false);
        }

        /// <summary>
        /// The profile is loaded before the fallback printer profiles. No login event is raised, so
        /// subscribers must read UserProfile themselves after this call.
        /// </summary>
        public void Initialize()
        {
            _logger.LogTrace(LogEvents.SessionManager, "Initializing session manager");

            LoadUserProfile();
            FallbackPrintingProfileManager.LoadFbPrinterProfiles();
        }

        public bool IsUserSigned()
        {
            return UserProfile != null;
        }

        /// <summary>
        /// Authenticates the tenant first and stores the new identity. It then attempts a
        /// silent-only login (interactive false, silent-only true) that keeps the current profile's
        /// single sign-on flag and uses the new tenant's profile id. If tenant authentication
        /// fails, nothing else happens.
        /// </summary>
        public async Task ConnectRequestAsync(AuthorizationProviderType providerType)
        {
            (var success, var newTenantIdentity) = await _authenticationManager.TryAuthenticateTenant(_agentTenantManager.TenantIdentity);

            if (success)
            {
                _agentTenantManager.SetTenantIdentity(newTenantIdentity);
                await LoginRequestAsync(providerType, false, true, UserProfile != null && UserProfile.SignedBySingleSignOn, newTenantIdentity?.TenantProfile?.Id);
            }
        }

        /// <summary>
        /// Makes a login request. Any login subscriber can handle this requests in order to start login process.
        /// </summary>
        /// <param name="interactively">Determines that authentication should be done interactively
        /// in case that silent authentication fails. Otherwise no interaction is done and only
        /// silent authentication is performed.</param>
        /// <param name="silentWayOnly">Determines that only silent authentication is performed.
        /// Otherwise interactive authentication is performed too if silent authentication fails.</param>
        public async Task<bool> LoginRequestAsync(AuthorizationProviderType providerType, bool interactively, bool silentWayOnly = false, bool isSingleSignOn = false, int? tenantId = null)
        {
            // Rejected before any event is raised, so no UserLoginRequest true/false pair appears
            // for Unknown.
            if (providerType == AuthorizationProviderType.Unknown)
            {
                return false;
            }
            _logger.LogTrace(LogEvents.SessionManager, "Login request | Provider={Provider}", providerType);
            // The true and false UserLoginRequest events bracket the attempt and are raised
            // whether it succeeds or not. If TryAuthenticateUserAsync throws, the exception
            // propagates and the closing false event is not raised.
            UserLoginRequest?.Invoke(this, new UserLoginRequestEventArgs(true));

            var (success, userProfile) = await _authenticationManager.TryAuthenticateUserAsync(providerType, _agentTenantManager.TenantIdentity, interactively, silentWayOnly, tenantId);

            if (success)
            {
                lock (_lock)
                {
                    // The caller's single sign-on flag overwrites whatever the authenticated
                    // profile carried.
                    userProfile.SignedBySingleSignOn = isSingleSignOn;
                    UserProfile = userProfile;
                    SaveUserProfile(userProfile);
                    // The profile and provider are stored before UserLoggedIn fires, so handlers
                    // that read storage already see the new session.
                    SaveAuthorizationProvider(providerType);
                    RaiseUserLoggedInEvent();
                }
                // Published after the lock is released, because awaiting inside a lock block is
                // not allowed.
                await _eventManager.PublishAsync(new UserLoggedInRogerEventData());
            }

            UserLoginRequest?.Invoke(this, new UserLoginRequestEventArgs(false));

            return success;
        }

        public void RaiseUserLoggedInEvent()
        {
            UserLoggedIn?.Invoke(this, new UserLoggedInEventArgs(UserProfile));
        }

        /// <summary>
        /// Any exception from the logout steps is logged and turned into false. False therefore
        /// means either that there was no provider to log out from or that a step failed.
        /// </summary>
        public async Task<bool> LogoutAsync(AuthorizationProviderType providerType)
        {
            try
            {
                return await LogoutInternalAsync(providerType);
            }
            catch (Exception e)
            {
                _logger.LogError(LogEvents.Logout, e, "Logout failed");

                return false;
            }
        }

        private async Task<bool> LogoutInternalAsync(AuthorizationProviderType providerType)
        {
            // Unknown means "use whatever provider was stored at login"; if nothing was stored there
            // is no session to end.
            if (providerType == AuthorizationProviderType.Unknown)
            {
                providerType = GetAuthorizationProvider();
            }
            if (providerType == AuthorizationProviderType.Unknown)
            {
                return false;
            }

            // The profile is captured before it is cleared, so the log and the UserLogouted event
            // still get the user being logged out.
            var userProfile = UserProfile;
            var userName = userProfile?.UserName;
            _logger.LogTrace(LogEvents.SessionManager, "Logouting user | UserProfile={UserProfile}", userName);
            // Cleared in memory before sign-out starts, so IsUserSigned already reports false
            // while the remaining steps run.
            UserProfile = null;

            UserLogoutRequest?.Invoke(this, new UserLogoutRequestEventArgs(true));

            // Only Microsoft and Google get an external sign-out; every provider has all five
            // cached user tokens removed.
            if (providerType == AuthorizationProviderType.Microsoft || providerType == AuthorizationProviderType.Google)
            {
                // If sign-out throws, tokens and stored values are left as they are and
                // LogoutAsync returns false. UserProfile stays null in memory.
                await _authenticationProvider.SignOutAsync(providerType);
            }

            _tokenManager.RemoveToken(Reference.User);
            _tokenManager.RemoveToken(Reference.RogerUser);
            _tokenManager.RemoveToken(Reference.Dropbox);
            _tokenManager.RemoveToken(Reference.RogerAzure);
            _tokenManager.RemoveToken(Reference.RogerGoogle);

            lock (_lock)
            {
                UserProfile = null;
                // Serializing null stores the JSON literal null. LoadUserProfile later reads that
                // back as a null profile.
                SaveUserProfile(null);
                SaveAuthorizationProvider(null);
            }
            UserLogouted?.Invoke(this, new UserLogoutedEventArgs(userProfile));

            UserLogoutRequest?.Invoke(this, new UserLogoutRequestEventArgs(false));

            await _eventManager.PublishAsync(new UserLoggedOutFromRogerEventData());

            _logger.LogTrace(LogEvents.SessionManager, "User logouted | UserName={UserName}", userName);
            return true;
        }

        /// <summary>
        /// Sets the in-memory profile as well as the stored copy, and raises no event. A null
        /// profile writes the JSON literal null.
        /// </summary>
        public void SaveUserProfile(UserProfile userProfile)
        {
            UserProfile = userProfile;

            var userName = userProfile?.UserName;
            _logger.LogTrace(LogEvents.SessionManager, "Saving current user profile | UserName={UserName}", userName);

            _secureUserStorage.Save("UserProfile", JsonConvert.SerializeObject(userProfile));
        }

        /// <summary>
        /// A missing key or a deserialization failure leaves UserProfile unchanged. A stored
        /// literal null sets it to null.
        /// </summary>
        private void LoadUserProfile()
        {
            _logger.LogInformation(LogEvents.SessionManager, "Loading user profile");

            var encryptedSerializedProfile = string.Empty;
            if (!_secureUserStorage.TryGetValue("UserProfile", out encryptedSerializedProfile))
            {
                _logger.LogTrace(LogEvents.SessionManager, "User profile not found");
                return;
            }

            try
            {
                UserProfile = JsonConvert.DeserializeObject<UserProfile>(encryptedSerializedProfile);
                _logger.LogInformation(LogEvents.SessionManager, "User profile loaded | UserName={UserName}", UserProfile?.UserName);
            }
            catch (Exception)
            {
                _logger.LogError(LogEvents.SessionManager, "Unable to deserialize user profile");
            }
        }

        public AuthorizationProviderType GetAuthorizationProvider()
        {
            var authorizationProviderTypeString = string.Empty;

            // Anything stored that is not a valid enum name, including a null value saved on
            // logout, gives Unknown.
            if (_secureUserStorage.TryGetValue(AuthorizationProviderKey, out authorizationProviderTypeString) &&
                Enum.TryParse(authorizationProviderTypeString, out AuthorizationProviderType authorizationProviderType))
            {
                return authorizationProviderType;
            }
            return AuthorizationProviderType.Unknown;
        }

        public void SaveAuthorizationProvider(AuthorizationProviderType? authorizationProviderType)
        {
            // ToString stores the enum name, which Enum.TryParse in GetAuthorizationProvider
            // parses back. For example, Google is stored as "Google" and returns Google. A null
            // argument stores a null value.
            _secureUserStorage.Save(AuthorizationProviderKey, authorizationProviderType?.ToString());
        }
    }
}
