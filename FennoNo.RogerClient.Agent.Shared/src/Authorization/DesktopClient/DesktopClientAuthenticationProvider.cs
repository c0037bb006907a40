/*
 * Signs a desktop client in for a tenant on behalf of an already authenticated user, and reports
 * each new token, tenant identity and user profile through events.
 * AuthenticateDesktopClientByRogerUserAsync drives the flow. It first reuses or refreshes the
 * tenant token from the current identity. Otherwise it pairs the client through an authenticate,
 * pair and token exchange. It then runs a second authenticate, login and token exchange to get the
 * user token. Tokens are put in the shared token manager under Tenant, RogerUser or User before
 * the calls sent with that reference, so the order of the AddToken calls matters.
 */
using System;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Agent.Shared.Events;
using FennoNo.RogerClient.Application.Server.Roger;
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.RestApi;
using FennoNo.RogerClient.Application.Shared.RestApi.Profile;
using FennoNo.RogerClient.Application.Shared.Server.Roger;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Extensions;
using FennoNo.RogerClient.Application.Shared.Services;
using Polly;

namespace FennoNo.RogerClient.Agent.Shared.Authorization.DesktopClient
{
    public class DesktopClientAuthenticationProvider : IDesktopClientAuthenticationProvider
    {
        private readonly ILogger<DesktopClientAuthenticationProvider> _logger;
        private readonly IRogerClient _rogerClient;
        private readonly IProfileApi _profileApi;
        private readonly ITokenManager _tokenManager;
        private readonly IMapper _mapper;
        /// <summary>
        /// Used only for the refresh call, which is sent without a reference, unlike the calls made
        /// through _rogerClient.
        /// </summary>
        private readonly INoAuthRogerClient _noAuthRogerClient;
        /// <summary>
        /// Supplies the Guid sent in both authenticate inputs, so pairing and login identify the
        /// client by the same AppId.
        /// </summary>
        private readonly IDesktopClientAppIdProvider _appIdProvider;

        public event EventHandler<UserProfileChangedEventArgs> UserProfileChanged;
        public event EventHandler<TenantIdentityChangedEventArgs> TenantIdentityChanged;
        /// <summary>
        /// Raised with the token and the reference it belongs to, both when this class stores a
        /// token and when a refresh produces a token that this class does not store.
        /// </summary>
        public event EventHandler<TokenChangedEventArgs> TokenChanged;

        public DesktopClientAuthenticationProvider(ILogger<DesktopClientAuthenticationProvider> logger, IMapper mapper, IDesktopClientAppIdProvider appIdProvider, IRogerClient rogerClient, IProfileApi profileApi, INoAuthRogerClient noAuthRogerClient, ITokenManager tokenManager)
        {
            _logger = logger;
            _rogerClient = rogerClient;
            _profileApi = profileApi;
            _noAuthRogerClient = noAuthRogerClient;
            _tokenManager = tokenManager;
            _mapper = mapper;
            _appIdProvider = appIdProvider;
        }

        /// <summary>
        /// Returns true only when both a tenant token and a user token were obtained. A null
        /// currentTenantIdentity always leads to pairing. GetAndUpdateUserProfileAsync swallows its
        /// own errors, so a failed user profile fetch still returns true.
        /// </summary>
        public async Task<bool> AuthenticateDesktopClientByRogerUserAsync(Token rogerUserToken, int tenantId, TenantIdentity currentTenantIdentity)
        {
            // Get existing tenant token or pair desktop client with the tenant
            var desktopClientTenantToken = await GetOrRefreshTenantTokenAsync(tenantId, currentTenantIdentity) ?? await PairDesktopClientWithTenantAsync(rogerUserToken);
            // Neither the reuse path nor the pairing path produced a token, so nothing is stored
            // and no event is raised.
            if (desktopClientTenantToken == null)
            {
                return false;
            }

            _logger.LogDebug(LogEvents.Authentication, "Desktop Client successfuly paired");

            // The tenant token must be stored under Tenant before the login, because the first login
            // request is sent with that reference.
            _tokenManager.AddToken(desktopClientTenantToken, Reference.Tenant);
            // Listeners learn of the tenant token before login starts, so they see it even if the
            // login below fails.
            TokenChanged?.Invoke(this, new TokenChangedEventArgs(desktopClientTenantToken, Reference.Tenant));

            // Login user to the desktop client
            var desktopClientUserToken = await LoginUserToDesktopClientAsync(desktopClientTenantToken, rogerUserToken);
            // The tenant token stays stored under Tenant even when the user login fails here.
            if (desktopClientUserToken == null)
            {
                return false;
            }

            _logger.LogInformation(LogEvents.Login, "User login finished successfuly | UserId={UserId}", desktopClientUserToken.UserId);

            // The user token is stored under User only after the whole login chain has succeeded.
            _tokenManager.AddToken(desktopClientUserToken, Reference.User);
            TokenChanged?.Invoke(this, new TokenChangedEventArgs(desktopClientUserToken, Reference.User));

            // The tenant profile is fetched before the user profile. An exception from the tenant
            // profile call is not caught here, and it ends the method before the user profile is
            // fetched.
            await UpdateTenantProfileAsync(desktopClientTenantToken);
            await GetAndUpdateUserProfileAsync();
            return true;
        }

        /// <summary>
        /// Raises UserProfileChanged only for a non-null profile. Any exception is logged, with
        /// details at trace level and a short warning, and then swallowed, so callers get null both
        /// for a missing profile and for a failed call.
        /// </summary>
        public async Task<UserProfile> GetAndUpdateUserProfileAsync()
        {
            _logger.LogDebug(LogEvents.Login, "Getting user profile...");

            UserProfile userProfile = null;
            try
            {
                userProfile = await _profileApi.GetUserProfileAsync();
                if (userProfile != null)
                {
                    _logger.LogInformation(LogEvents.Login, "User profile received | UserName={UserName}", userProfile.UserName);
                    UserProfileChanged?.Invoke(this, new UserProfileChangedEventArgs(userProfile));
                }
            }
            catch (Exception ex)
            {
                _logger.LogTrace(LogEvents.Login, ex, "User profile get failed.");
                _logger.LogWarning(LogEvents.Login, "User profile get failed.");
            }

            return userProfile;
        }

        /// <summary>
        /// Builds a new identity from the fetched profile and the given token and announces it;
        /// nothing is raised when the profile is null.
        /// </summary>
        private async Task UpdateTenantProfileAsync(Token tenantToken)
        {
            var tenantProfile = await _profileApi.GetTenantProfileAsync();
            if (tenantProfile != null)
            {
                var tenantIdentity = new TenantIdentity
                {
                    TenantProfile = tenantProfile,
                    Token = tenantToken
                };
                TenantIdentityChanged?.Invoke(this, new TenantIdentityChangedEventArgs(tenantIdentity));
            }
        }

        /// <summary>
        /// Runs a three-step device login. It authenticates with the tenant token to get a user
        /// code and a device code, confirms the user code with the RogerUser reference, and then
        /// exchanges the device code with the tenant token for the user token. Any failed step logs
        /// and returns null.
        /// </summary>
        private async Task<Token> LoginUserToDesktopClientAsync(Token tenantToken, Token rogerUserToken)
        {
            _logger.LogDebug(LogEvents.Authentication, "Signing in user to the desktop client...");

            var desktopClientAuthInput = new RogerDesktopClientAuthenticateInput
            {
                Account = Environment.UserDomainName + "\\" + Environment.UserName,
                Guid = _appIdProvider.AppId,
                ShortTokenExpiration = false
            };

            var desktopClientUserAuthResponse = await _rogerClient.DesktopClient_Authenticate(desktopClientAuthInput, Reference.Tenant);
            // A response that fails VerifyResponse, or one that passes but carries an Error, ends
            // the login with null.
            if (!_logger.VerifyResponse(LogEvents.Authentication, desktopClientUserAuthResponse, "Desktop client authentication with tenant token failed"))
            {
                return null;
            }

            if (desktopClientUserAuthResponse.Error != null)
            {
                _logger.LogError(LogEvents.Authentication,"Failed to authenticate desktop client with tenant token. [Error={Error},Detail={Detail}]", desktopClientUserAuthResponse.Error.Message, desktopClientUserAuthResponse.Error.Details);
                return null;
            }

            // The user code is confirmed in the next call; the device code is kept for the final
            // token exchange.
            var userCode = desktopClientUserAuthResponse.Result.UserCode;
            var deviceCode = desktopClientUserAuthResponse.Result.DeviceCode;

            // The login call below is sent with RogerUser, so the user's token is stored
            // under that reference first.
            _tokenManager.AddToken(rogerUserToken, Reference.RogerUser);

            _logger.LogDebug(LogEvents.Authentication, "Logging user to the desktop client [UserCode={UserCode}]", userCode);

            var desktopClientUserLoginInput = new RogerDesktopClientLoginInput
            {
                UserCode = userCode
            };

            var desktopClientLoginResponse = await _rogerClient.DesktopClient_Login(desktopClientUserLoginInput, Reference.RogerUser);
            if (!_logger.VerifyResponse(LogEvents.Authentication, desktopClientLoginResponse, "Desktop client login failed"))
            {
                return null;
            }

            if (desktopClientLoginResponse.Error != null)
            {
                _logger.LogError(LogEvents.Authentication, "Desktop client login failed. [Error={Error},Detail={Detail},UserCode={UserCode}]", desktopClientLoginResponse.Error.Message, desktopClientLoginResponse.Error.Details, userCode);
                return null;
            }

            _logger.LogDebug(LogEvents.Authentication, "Acquiring User-DesktopClient tokens with tenant token | DeviceCode={DeviceCode}", deviceCode);

            // Tenant is set again before the token request because the exchange must use the tenant
            // token; the false flag is passed on to the token manager unchanged.
            _tokenManager.AddToken(tenantToken, Reference.Tenant, false);
            var desktopClientUserTokenRequest = new RogerDesktopClientTokenInput
            {
                DeviceCode = deviceCode
            };

            var desktopClientUserTokenResponse = await _rogerClient.DesktopClient_Token(desktopClientUserTokenRequest, Reference.Tenant);
            if (!_logger.VerifyResponse(LogEvents.Authentication, desktopClientUserTokenResponse, "The User-DesktopClient tokens with tenant has not been acquired"))
            {
                return null;
            }

            if (desktopClientUserTokenResponse.Error != null)
            {
                _logger.LogError(LogEvents.Authentication, "Desktop client login failed. [Error={Error},Detail={Detail},UserCode={UserCode}]", desktopClientUserTokenResponse.Error.Message, desktopClientUserTokenResponse.Error.Details, userCode);
                return null;
            }
        
            // The token result is mapped into a Token, which the caller stores under User.
            return _mapper.Map<Token>(desktopClientUserTokenResponse.Result);
        }

        /// <summary>
        /// Pairs this client with a tenant. It authenticates without a reference, confirms the user
        /// code with the RogerUser reference, and then exchanges the device code for the tenant
        /// token. Unlike login, a server error during pairing is thrown as
        /// DesktopClientUserAuthPairException rather than returned as null.
        /// </summary>
        private async Task<Token> PairDesktopClientWithTenantAsync(Token rogerUserToken)
        {
            _logger.LogDebug(LogEvents.Authentication, "Pairing desktop client with tenant...");

            var desktopClientUserAuthInput = new RogerDesktopClientAuthenticateInput
            {
                Account = Environment.UserDomainName + "\\" + Environment.UserName,
                Guid = _appIdProvider.AppId,
                ShortTokenExpiration = false
            };

            var desktopClientUserAuthResponse = await _rogerClient.DesktopClient_Authenticate(desktopClientUserAuthInput);
            if (!_logger.VerifyResponse(LogEvents.Authentication, desktopClientUserAuthResponse, "Desktop Client authentication failed"))
            {
                return null;
            }

            // Null-conditional reads leave both codes null if Result is missing.
            var userCode = desktopClientUserAuthResponse?.Result?.UserCode;
            var deviceCode = desktopClientUserAuthResponse?.Result?.DeviceCode;

            _logger.LogInformation(LogEvents.Authentication, "Binding user with Desktop Client | UserCode={UserCode}, DeviceCode={DeviceCode}", userCode, deviceCode);

            var desktopClientUserPairInput = new RogerDesktopClientPairInput
            {
                UserCode = userCode
            };

            var desktopClientUserPairResponse = await _rogerClient.DesktopClient_Pair(desktopClientUserPairInput, Reference.RogerUser);

            // A null pair response is logged and returns null, while a response carrying an Error
            // throws below.
            if (desktopClientUserPairResponse == null)
            {
                _logger.LogError(LogEvents.Authentication, "Binding user with Deskop Client failed | UserCode={UserCode}", userCode);
                return null;
            }

            if (desktopClientUserPairResponse.Error != null)
            {
                _logger.LogError(LogEvents.Authentication, "Failed to pair desktop client. [Error={Error},Detail={Detail},UserCode={UserCode}]", desktopClientUserPairResponse.Error.Message, desktopClientUserPairResponse.Error.Details, userCode);
                throw new DesktopClientUserAuthPairException(desktopClientUserPairResponse.Error.Message);
            }

            _logger.LogDebug(LogEvents.Authentication, "Acquiring User-DesktopClient tokens | DeviceCode={DeviceCode}", deviceCode);

            var desktopClientUserTokenRequest = new RogerDesktopClientTokenInput
            {
                DeviceCode = deviceCode
            };

            var desktopClientUserTokenResponse = await _rogerClient.DesktopClient_Token(desktopClientUserTokenRequest);

            if (!_logger.VerifyResponse(LogEvents.Authentication, desktopClientUserTokenResponse, "The User-DesktopClient tokens has not been acquired"))
            {
                return null;
            }

            // The mapped result becomes the tenant token, which the caller stores under Tenant.
            return _mapper.Map<Token>(desktopClientUserTokenResponse.Result);
        }

        /// <summary>
        /// Returns the current tenant token only when it belongs to tenantId and is valid, or when
        /// its refresh token is valid and the refreshed token is valid and still belongs to
        /// tenantId. Example: a token for tenant 5 requested for tenant 7 returns null at once,
        /// which sends the caller into pairing.
        /// </summary>
        private async Task<Token> GetOrRefreshTenantTokenAsync(int tenantId, TenantIdentity tenantIdentity)
        {
            _logger.LogTrace(LogEvents.Authentication, "Getting desktop client tenant tokens");
            
            // Check if token for requested tenant and if is valid (or can be refreshed)
            if (tenantIdentity?.Token != null && tenantIdentity.Token.GetTenantId() == tenantId)
            {
                if (tenantIdentity.Token.IsValid())
                {
                    return tenantIdentity.Token;
                }

                // Try to refresh expired token
                var refreshToken = tenantIdentity.Token.RefreshToken;
                // An expired access token whose refresh token is also invalid skips the refresh
                // call entirely.
                if (JwtTokenValidatorHelper.IsRogerTokenValid(refreshToken))
                {
                    // The refresh may raise TokenChanged and TenantIdentityChanged before the
                    // checks below, so listeners can hear of a token that is then rejected here.
                    tenantIdentity = await RefreshTenantTokenAsync(tenantIdentity);
                    if (tenantIdentity?.Token != null && tenantIdentity.Token.IsValid())
                    {
                        // The tenant id is checked again on the new token rather than assumed from
                        // the old one.
                        if (tenantIdentity.Token.GetTenantId() == tenantId)
                        {
                            return tenantIdentity.Token;
                        }
                    }
                }
            }

            _logger.LogTrace(LogEvents.Authentication, "No valid tenant desktop client token available");
            return null;
        }

        /// <summary>
        /// Keeps the existing tenant profile and swaps in the refreshed token. The new identity is
        /// announced even when the refresh returned null.
        /// </summary>
        private async Task<TenantIdentity> RefreshTenantTokenAsync(TenantIdentity tenantIdentity)
        {
            var token = await RefreshTokenAsync(tenantIdentity.Token, Reference.Tenant);

            tenantIdentity = new TenantIdentity
            {
                TenantProfile = tenantIdentity.TenantProfile,
                Token = token
            };

            TenantIdentityChanged?.Invoke(this, new TenantIdentityChangedEventArgs(tenantIdentity));

            return tenantIdentity;
        }

        /// <summary>
        /// Exchanges the refresh token for a new token through the no-auth client, retrying on any
        /// exception. The reference only tags the TokenChanged event; the token is not stored here.
        /// </summary>
        public async Task<Token> RefreshTokenAsync(Token token, Reference reference)
        {
            _logger.LogTrace(LogEvents.Authentication, "Refreshing token");

            var input = new RogerDesktopClientRefreshTokenInput
            {
                RefreshToken = token.RefreshToken
            };

            // Three retries after the first attempt, 100 ms apart, allow up to four calls and
            // about 300 ms of waiting. An exception on the last attempt propagates to the caller.
            var maxRetries = 3;
            var refreshTokenResponse = await Policy
                .Handle<Exception>()
                .WaitAndRetryAsync(maxRetries, retry => TimeSpan.FromMilliseconds(100))
                .ExecuteAsync(() => _noAuthRogerClient.DesktopClient_RefreshToken(input));

            // A null response, a null result or an unsuccessful response gives null, and no event
            // is raised.
            if (refreshTokenResponse?.Result == null || !refreshTokenResponse.Success)
            {
                return null;
            }

            token = _mapper.Map<Token>(refreshTokenResponse.Result);
            TokenChanged?.Invoke(this, new TokenChangedEventArgs(token, reference));

            return token;
        }
    }
}
