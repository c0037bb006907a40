/*
 * Gets user and tenant tokens, stores them in the token manager and loads the matching profile.
 * For a user, a valid stored token is reused; otherwise GetUserTokenAsync tries the stored token,
 * then a refresh, then a provider login. That login stores a RogerUser token, authenticates the
 * desktop client and reads the user token again. The token then goes to SetUserTokensAsync, which
 * stores it and fetches the profile. Tenant authentication only reads an already stored tenant
 * token and then fetches the tenant profile. The token manager is the shared state, and
 * AuthenticationFinished is raised after each profile lookup.
 */
using System;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Agent.Models;
using FennoNo.RogerClient.Agent.Shared.Authorization;
using FennoNo.RogerClient.Agent.Shared.Authorization.DesktopClient;
using FennoNo.RogerClient.Agent.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.Authorization.Extensions;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.RestApi;
using FennoNo.RogerClient.Application.Shared.RestApi.Profile;
using FennoNo.RogerClient.Application.Shared.Server.Roger;

namespace FennoNo.RogerClient.Agent.Shared.Services.Authentication;

public class AuthenticationManager : IAuthenticationManager
{
    /// <summary>
    /// Logged and returned as the error message by GetTenantTokenAsync when no tenant token is
    /// stored.
    /// </summary>
    private const string MissingTenantTokensMessage = "There are no tenant's tokens in the agent yet";
    private readonly IProfileApi _profileApi;
    private readonly IAuthenticationProvider _authenticationProvider;
    private readonly IEventManager _eventManager;
    private readonly IMapper _mapper;
    private readonly IDesktopClientAuthenticationProvider _desktopClientAuthProvider;
    private readonly ILogger _logger;
    private readonly ITokenManager _tokenManager;
    public event EventHandler<AuthenticationFinishedEventArgs> AuthenticationFinished;
    public event EventHandler<AuthenticationStartedEventArgs> AuthenticationStarted;
    public event EventHandler<TenantAuthenticationStartedEventArgs> TenantAuthenticationStarted;
    public event EventHandler<TenantAuthenticationFinishedEventArgs> TenantAuthenticationFinished;
    public event EventHandler<AuthenticationFailedEventArgs> OnAuthenticationError;


    public AuthenticationManager(ILogger<AuthenticationManager> logger, ITokenManager tokenManager, IProfileApi profileApi, 
        IAuthenticationProvider authenticationProvider, IEventManager eventManager, IMapper mapper,
        IDesktopClientAuthenticationProvider desktopClientAuthProvider)
    {
        _logger = logger;
        _authenticationProvider = authenticationProvider;
        _profileApi = profileApi;
        _tokenManager = tokenManager;
        _eventManager = eventManager;
        _mapper = mapper;
        _desktopClientAuthProvider = desktopClientAuthProvider;
    }

    /// <summary>
    /// Succeeds only when a user profile is obtained; a valid token alone is not enough, so a null
    /// profile yields (false, null).
    /// </summary>
    public async Task<(bool success, UserProfile userProfile)> TryAuthenticateUserAsync(AuthorizationProviderType providerType, TenantIdentity tenantIdentity, bool interactively,
        bool silentWayOnly = false, int? tenantId = null)
    {
        const Reference reference = Reference.User;
        _logger.LogDebug(LogEvents.AuthManager,"Authenticating user | Reference={Reference}", reference);

        Token userToken = _tokenManager.GetToken(Reference.User);
        TokenResponse tokenResponse;
        // A stored token that passes IsValid skips the provider and refresh path and is wrapped as
        // a successful response.
        if (userToken == null || !userToken.IsValid())
        {
            tokenResponse = await GetTokenAsync(providerType, tenantIdentity, reference, interactively, silentWayOnly, tenantId);
        }
        else
        {
            tokenResponse = new TokenResponse
            {
                Token = userToken,
                State = TokenResponseState.Success
            };
        }

        UserProfile userProfile = null;
        if (tokenResponse.State == TokenResponseState.Success)
        {
            userProfile = await SetUserTokensAsync(tokenResponse.Token);
            if (userProfile != null)
            {
                // A token without a UserId leaves the profile with UserId 0.
                userProfile.UserId = tokenResponse.Token.UserId ?? 0;
            }
        }
        else
        {
            // Any non-success state drops the stored user token, so the next attempt cannot reuse
            // it.
            await _tokenManager.InvalidateTokenAsync(Reference.User);
        }

        _logger.LogInformation(LogEvents.AuthManager, "User authentication finished | Reference={Reference}, State={State}, UserId={UserId}", reference, tokenResponse.State, tokenResponse?.Token?.UserId);
        return (userProfile != null, userProfile);
    }
    
    
    /// <summary>
    /// Stores the token under User before requesting the profile. AuthenticationFinished is raised
    /// in both outcomes, with Success false when the profile is null. The token stays stored even
    /// then.
    /// </summary>
    public async Task<UserProfile> SetUserTokensAsync(Token token)
    {
        const Reference reference = Reference.User;
        _tokenManager.AddToken(token, reference);
        UserProfile userProfile = await _desktopClientAuthProvider.GetAndUpdateUserProfileAsync();
        var success = userProfile != null;
        var loginFinishedArgs = new AuthenticationFinishedEventArgs(success, reference,token);
        AuthenticationFinished?.Invoke(this, loginFinishedArgs);
        _logger.LogTrace(LogEvents.AuthManager,"Acquiring user profile finished | Success={Success}", success);
        return userProfile;

    }
    
    /// <summary>
    /// Tenant counterpart of SetUserTokensAsync: same store, fetch and raise order, with the
    /// profile taken from the profile API.
    /// </summary>
    public async Task<TenantProfile> SetTenantTokensAsync(Token token)
    {
        const Reference reference = Reference.Tenant;
        _tokenManager.AddToken(token, reference);
        TenantProfile tenantProfile = await _profileApi.GetTenantProfileAsync();

        var success = tenantProfile != null;
        var loginFinishedArgs = new AuthenticationFinishedEventArgs(success, reference, token);
        AuthenticationFinished?.Invoke(this, loginFinishedArgs);
        _logger.LogTrace(LogEvents.AuthManager, "Acquiring tenant profile finished | Success={Success}", success);
        return tenantProfile;

    }

    /// <summary>
    /// Never fetches a new tenant token: GetTokenAsync routes Reference.Tenant to
    /// GetTenantTokenAsync, so the provider type and the interactive flag passed here have no
    /// effect. TenantAuthenticationStarted is raised only after that lookup. On failure the
    /// caller's tenantIdentity is returned unchanged.
    /// </summary>
    public async Task<(bool success, TenantIdentity tenantIdentity)> TryAuthenticateTenant(TenantIdentity tenantIdentity)
    {
        const Reference reference = Reference.Tenant;
        _logger.LogTrace(LogEvents.AuthManager, "Authenticating tenant | Reference={Reference}", reference);
        TokenResponse tokenResponse = await GetTokenAsync(AuthorizationProviderType.Unknown, tenantIdentity, reference, false);
        TenantAuthenticationStarted?.Invoke(this, new TenantAuthenticationStartedEventArgs());
        bool success = false;
        if (tokenResponse.State == TokenResponseState.Success)
        {
            _tokenManager.AddToken(tokenResponse.Token, reference, false);
            try
            {
                var cachedTenant= await _profileApi.GetTenantProfileAsync();
                // Replaces the caller's identity with one built from the fetched profile and the
                // stored token.
                tenantIdentity = new TenantIdentity {TenantProfile = cachedTenant, Token = tokenResponse.Token};
                success = true;
            }
            catch (Exception ex)
            {
                success = false;
                _logger.LogWarning(LogEvents.AuthManager, ex, "Getting tenant profile failed.");
                OnAuthenticationError?.Invoke(this, new AuthenticationFailedEventArgs(ex.Message));
            }
        }
        // Both finish events are raised whatever the outcome: AuthenticationFinished first, then
        // TenantAuthenticationFinished. The returned flag is the same Success value.
        var loginFinishedArgs = new AuthenticationFinishedEventArgs(success, reference, tokenResponse?.Token);
        AuthenticationFinished?.Invoke(this, loginFinishedArgs);
        TenantAuthenticationFinished?.Invoke(this, new TenantAuthenticationFinishedEventArgs(tenantIdentity));
        _logger.LogInformation(LogEvents.AuthManager, "Tenant Authentication finished | Reference={Reference}, State={State}", reference, tokenResponse.State);
        return (loginFinishedArgs.Success, tenantIdentity);
    }

    /// <summary>
    /// Dispatches on the reference kind. Any reference other than Tenant or User gets an error
    /// response without any lookup.
    /// </summary>
    private Task<TokenResponse> GetTokenAsync(AuthorizationProviderType providerType, TenantIdentity tenantIdentity,
        Reference reference, bool interactively,
        bool silentWayOnly = false, int? tenantId = null)
    {
        switch (reference)
        {
            case Reference.Tenant:
                return GetTenantTokenAsync();
            case Reference.User:
                return GetUserTokenAsync(providerType, tenantIdentity, interactively, silentWayOnly, tenantId);
            default:
                return Task.FromResult(new TokenResponse { State = TokenResponseState.Error, ErrorResponse = new ErrorTokenResponse() });
        }
    }


    /// <summary>
    /// Returns Success only when a user token is available at the end. Every failure, including an
    /// exception, raises OnAuthenticationError except the early return for a non-external provider.
    /// Example: an expired access token with a valid refresh token is refreshed. For a non-external
    /// provider it is returned directly; for an external one the provider login runs again.
    /// </summary>
    private async Task<TokenResponse> GetUserTokenAsync(AuthorizationProviderType providerType, TenantIdentity tenantIdentity, bool interactively, bool silentWayOnly = false, int? tenantId = null)
    {
        try
        {
            var isExternalAuth = providerType.IsExternalAuthService();
            
            var (userToken, refreshed) = await GetStoredValidTokenOrRefreshOrDefaultAsync(Reference.User);

            // If all tokens are invalid, authenticate again interactively if needed
            if (userToken == null && !isExternalAuth)
            {
                // With no usable stored token and a non-external provider, this returns an error
                // without raising OnAuthenticationError, unlike the exit at the end of the method.
                return TokenResponse.Error();
            }

            // Get new tokens from the Roger server if needed. I.e. authenticate against the Roger server (this is because of integrity of tokens - Roger tokens invalidate a newly created Comet token)
            if (userToken == null || (refreshed && isExternalAuth))
            {
                // Reached either with no usable token for an external provider, or after a refresh
                // for an external provider. In the second case a successful refresh is still
                // followed by a fresh provider login.
                var response = await _authenticationProvider.GetAuthorizationResultAsync(providerType, interactively, silentWayOnly, tenantId);
                Token userCredentialsToken = null;
                var desktopClientAuthResult = false;

                // If successful, register new Roger server access tokens
                if (RogerAuthenticationHelper.EnsureRogerUserAuthenticated(response, _logger))
                {
                    _logger.LogDebug(LogEvents.Login,"Storing user tokens | Reference={Reference}", Reference.User);
                    // The mapped token is stored under RogerUser, not User; the user token only
                    // appears later, after the desktop client is authenticated.
                    userCredentialsToken = _mapper.Map<Token>(response.Result);

                    // The desktop client call that follows reads tenantId.Value. A null tenantId
                    // therefore throws there, and the catch below turns that into an error
                    // response.
                    _tokenManager.AddToken(userCredentialsToken, Reference.RogerUser);

                    // Roger user logged in, authenticate Desktop client
                    desktopClientAuthResult = await _desktopClientAuthProvider
                        .AuthenticateDesktopClientByRogerUserAsync(userCredentialsToken, tenantId!.Value, tenantIdentity);
                }

                // If successful, try to register new User Token
                // After desktopClient login, get new userToken 
                if (desktopClientAuthResult)
                {
                    (userToken, _) = await GetStoredValidTokenOrRefreshOrDefaultAsync(Reference.User);
                    //Send info to server about external token on this machine - server side handling - for client side, it's optional feature
                    await _authenticationProvider.SendExternalProviderTokensToServer(providerType);
                }
            }

            // If user token is valid, return it
            if (userToken != null)
            {
                // The token may be the stored or refreshed one, or the one re-read after desktop
                // client authentication.
                return TokenResponse.Success(userToken);
            }
        }
        catch (Exception e)
        {
            // The exception is only logged here; control falls through to the shared error exit
            // below.
            _logger.LogError(LogEvents.Authentication, e, "Getting user tokens finished with error");
        }

        // Reached when no token was obtained or an exception was caught.
        OnAuthenticationError?.Invoke(this, new AuthenticationFailedEventArgs("User login failed"));
        return TokenResponse.Error();
    }

    /// <summary>
    /// Returns the token plus a flag that is true only when a refresh produced it. A valid access
    /// token is returned as is, with false. Otherwise a valid refresh token triggers
    /// RefreshTokenAsync, whose result must also carry a valid access token. Every other case
    /// yields (null, false).
    /// </summary>
    private async Task<(Token, bool)> GetStoredValidTokenOrRefreshOrDefaultAsync(Reference reference)
    {
        var token = _tokenManager.GetToken(reference);

        // Access token valid -> return
        if (token != null && JwtTokenValidatorHelper.IsRogerTokenValid(token.AccessToken, _logger, LogEvents.Authentication))
        {
            return (token, false);
        }
        
        // Refresh token valid -> try refresh access token
        if (token != null && JwtTokenValidatorHelper.IsRogerTokenValid(token.RefreshToken, _logger, LogEvents.Authentication))
        {
            // The refresh result replaces the local token. A null result, or one with an invalid
            // access token, falls through to (null, false).
            token = await _desktopClientAuthProvider.RefreshTokenAsync(token, reference);
            if (token != null && JwtTokenValidatorHelper.IsRogerTokenValid(token.AccessToken, _logger, LogEvents.Authentication))
            {
                return (token, true);
            }
        }
        
        return (null, false);
    }

    /// <summary>
    /// Unlike the user path, the stored tenant token is not checked for validity; any non-null
    /// token counts as success.
    /// </summary>
    private Task<TokenResponse> GetTenantTokenAsync()
    {
        const Reference reference = Reference.Tenant;
        Token tenantToken = _tokenManager.GetToken(reference);
        if (tenantToken != null)
        {
            return Task.FromResult(new TokenResponse { Token = tenantToken, State = TokenResponseState.Success });
        }

        _logger.LogWarning(LogEvents.Authentication, MissingTenantTokensMessage);
        // Token is always null in this response, since this branch is reached only when nothing is
        // stored.
        return Task.FromResult(new TokenResponse { Token = tenantToken, State = TokenResponseState.Error, ErrorResponse = new ErrorTokenResponse { Message = MissingTenantTokensMessage } });
    }
}
