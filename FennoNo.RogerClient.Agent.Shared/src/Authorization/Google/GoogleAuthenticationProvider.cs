using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FennoNo.RogerClient.Application.Shared.RestApi;
using FennoNo.RogerClient.Application.Shared.Server.Roger;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;
using FennoNo.RogerClient.Application.Shared.Logging;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Util.Store;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.RestApi.Cloud;
using FennoNo.RogerClient.Agent.Shared.Services;
using FennoNo.RogerClient.Application.Shared.Authorization;
using AutoMapper;
using FennoNo.RogerClient.Application.Shared.Authorization.Google;
using System.Net.Http;

namespace FennoNo.RogerClient.Agent.Shared.Authorization.Google;

/// <summary>
/// Google Authentication helper
/// </summary>
public class GoogleAuthenticationProvider : IGoogleAuthenticationProvider, IExternalAuthenticationProvider {
    private readonly ILogger<GoogleAuthenticationProvider> _logger;
    private readonly IOptions<GoogleAuthenticationOptions> _googleOptions;
    private readonly ITokenManager _tokenManager;
    private readonly INoAuthRogerClient _noAuthRogerClient;
    private readonly IMapper _mapper;
    private readonly LocalServer _codeReceiver;
    private readonly IRogerTenantProvider _rogerTenantProvider;
    private readonly CloudApi _cloudApi;

    public bool IsAvailable { get; set; } = false;

    /// <summary>
    /// The code receiver's redirect URI is fixed from the options at construction; later option
    /// changes do not reach it.
    /// </summary>
    public GoogleAuthenticationProvider(ILogger<GoogleAuthenticationProvider> logger, 
        IOptions<GoogleAuthenticationOptions> googleOptions, 
        ITokenManager tokenManager, 
        IHttpClientFactory httpClientFactory,
        INoAuthRogerClient noAuthRogerClient, 
        CloudApi cloudApi, 
        IRogerTenantProvider rogerTenantProvider, 
        IMapper mapper) {
        _logger = logger;
        _googleOptions = googleOptions;
        _tokenManager = tokenManager;
        _noAuthRogerClient = noAuthRogerClient;
        _mapper = mapper;
        _cloudApi = cloudApi;
        _rogerTenantProvider = rogerTenantProvider;
        _codeReceiver = new LocalServer { redirectUri = $"http://localhost:{_googleOptions.Value.UriRedirectPort}/" };

        // Availability starts false and only becomes true after the tenant provider raises
        // ProvidersUpdated with a non-blank Google client id.
        _rogerTenantProvider.ProvidersUpdated += _rogerTenantProvider_ProvidersUpdated;
    }

    private void _rogerTenantProvider_ProvidersUpdated(object? sender, EventArgs e) {
        IsAvailable = !string.IsNullOrWhiteSpace(_rogerTenantProvider.GetProviderClientId(AuthorizationProviderType.Google));
    }

    /// <summary>
    /// Only the client id is set; no client secret is held on the desktop, and the code exchange
    /// happens on the Roger server.
    /// </summary>
    private ClientSecrets GetSecrets() {
        return new ClientSecrets {
            ClientId = _rogerTenantProvider.GetProviderClientId(AuthorizationProviderType.Google),
        };
    }

    /// <summary>
    /// Create the scopes required for performing requests to the Google Apis
    /// </summary>
    /// <returns>An array of scopes</returns>
    private string[] CreateScopes() {
        return new[]
        {
            "openid",
            "profile",
            "email",
            "https://www.googleapis.com/auth/drive",
            "https://www.googleapis.com/auth/drive.appdata",
            "https://www.googleapis.com/auth/drive.file",
        };
    }

    /// <summary>
    /// Creates the initializer.
    /// </summary>
    /// <param name="scopes">The scopes.</param>
    private GoogleAuthorizationCodeFlow.Initializer CreateInitializer(string[] scopes) {
        var secrets = GetSecrets();
        // Files are kept under the broker's shared folder name; the false argument means that name
        // is treated as relative rather than a full path.
        var dataStore = new FileDataStore(GoogleWebAuthorizationBroker.Folder, false);
        return new GoogleAuthorizationCodeFlow.Initializer {
            ClientSecrets = secrets,
            Scopes = scopes,
            DataStore = dataStore,
            Prompt = "select_account",
        };
    }

    /// <summary>
    /// Signs out.
    /// </summary>
    public async Task SignOut() {
        try {
            _logger.LogTrace(LogEvents.Logout, "Google Signing out");

            // Revoking access + forgetting stored token
            var reference = Reference.RogerGoogle;
            var token = _tokenManager.GetToken(reference);
            // Without a stored refresh token nothing is revoked and the cached token stays in the
            // token manager.
            if (string.IsNullOrEmpty(token?.RefreshToken)) {
                return;
            }

            // revoking the refresh token and forgeting the user keychain
            var ct = new CancellationTokenSource();
            // Revocation is given 10 seconds, so an unreachable Google endpoint cannot block
            // sign-out indefinitely.
            ct.CancelAfter(10_000);
            CancellationToken cancellation = ct.Token;
            var initializer = CreateInitializer(CreateScopes());
            var authorization = new GoogleAuthorizationCodeFlow(initializer);
            // Revoking the refresh token also invalidates access tokens issued from it.
            await authorization.RevokeTokenAsync("user", token.RefreshToken, cancellation);
            // revoking the stored token, forget the given user
            await initializer.DataStore.ClearAsync();

            // remove from the cache tokens
            _tokenManager.RemoveToken(reference);

            _logger.LogTrace(LogEvents.Logout, "Google tokens revoked + deleted");
        } catch (Exception ex) {
            // Every sign-out failure is swallowed and logged, so the caller cannot tell a failed
            // revoke from a successful one.
            _logger.LogWarning(LogEvents.Logout, ex, "Error while trying to log out the user | Error={Error}", ex.Message);
        }
    }

    /// <summary>
    /// Username and password are ignored; only tenantId matters, and it must have a value or .Value
    /// throws InvalidOperationException.
    /// </summary>
    public async Task<RogerResponseBase<RogerAuthenticationTokensResponse>?> GetAuthorizationResult(bool forcePromptAccount = false, bool silentWayOnly = false, int? tenantId = default, string? username = null, string? password = null) {
        // setting a time limit on managing logins
        using var timelimit = new CancellationTokenSource();
        // The timeout is set in seconds in the options; for example, 120 becomes a 120000 ms
        // cancellation.
        timelimit.CancelAfter((_googleOptions.Value.AuthorizationTimeoutInSeconds) * 1000);

        try {
            // Only cancellation is caught here, so a timeout returns null while other exceptions
            // reach the caller.
            return await GetAuthorizationByExternalAuth(tenantId.Value, timelimit.Token);
        } catch (OperationCanceledException) {
            _logger.LogWarning(LogEvents.Authentication, "The user has not logged in within the time limit");
        }

        return null;
    }

    /// <summary>
    /// The Roger server receives the Google tokens itself when it exchanges the authorization
    /// code, so nothing is left to send.
    /// </summary>
    public Task SendTokensToServerAsync() => Task.CompletedTask;

    /// <summary>
    /// Refreshes the access token asynchronously.
    /// Perform the token refresh calls at Roger server
    /// </summary>
    public async Task<string> RefreshAccessTokenAsync() {
        try {
            // The refresh is done by the Roger server, so no Google refresh token is used locally;
            // a null result maps to an empty access token.
            var googletokens = await GetGoogleCloudTokensFromServer(false);
            if (googletokens != null) {
                return googletokens.AccessToken;
            }

            return string.Empty;
        } catch (Exception ex) {
            _logger.LogWarning(LogEvents.Login, "Google authentication tokens can't be refreshed, requires user interaction | Error={Error}", ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Gets the authorization by external auth. Trigger the authorization URI in the web browser and accepts
    /// the access to the application. If the access is success the Google provides the authorization code
    /// which can be used after to fire the call to Roger server. Roger server will receive the code and retrieve the information for the
    /// authentication tokens that can be used to access Google cloud storage at the server.
    /// This method does the http calls for that authorization process.
    /// </summary>
    /// <param name="tenantId">The user tenant identifier to login to.</param>
    /// <param name="cancellation">The cancellation token</param>
    /// <returns>Returns the Roger Authentication Tokens Response, null when can't do the authorization</returns>
    private async Task<RogerResponseBase<RogerAuthenticationTokensResponse>?> GetAuthorizationByExternalAuth(
        int tenantId,
        CancellationToken cancellation) {
        var scopes = CreateScopes();

        var initializer = CreateInitializer(scopes);

        // clear the user store... so it needs to be shown the
        // login prompt screen
        await initializer.DataStore.ClearAsync();

        // perform the google authentication authorization
        // using the external authentication provider
        return await GetAuthorizationByServerCodeFlow(initializer, tenantId, cancellation);
    }

    private async Task<RogerResponseBase<RogerAuthenticationTokensResponse>?> GetAuthorizationByServerCodeFlow(
    GoogleAuthorizationCodeFlow.Initializer initializer,
    int tenantId,
    CancellationToken cancellation) {

        string? authorizationCode = await GetAuthorizationCodeAsync(initializer, cancellation);

        // A null code covers both an empty capture and a swallowed failure; neither reaches the
        // server.
        if (authorizationCode == null) {
            return null;
        }

        var rogerExternalAuthenticateByAuthorizationCodeInput = new RogerExternalAuthenticateByAuthorizationCodeInput {
            ClientId = _rogerTenantProvider.GetProviderClientId(AuthorizationProviderType.Google),
            AuthProvider = AuthorizationProviderType.Google.ToString(),
            AuthorizationCode = authorizationCode,
            RedirectUri = _codeReceiver.redirectUri
        };

        _logger.LogInformation(LogEvents.Login, "Performing login authentication by external accounts at Roger server");
        return await _noAuthRogerClient.TokenAuth_ExternalAuthenticateByAuthorizationCode(rogerExternalAuthenticateByAuthorizationCodeInput, tenantId).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets the Google Cloud tokens from Roger server. If the refresh token is inside of
    /// the cache, the refresh token flow will be performed at Roger server,
    /// otherwise the login flow. Stores the token inside of the <see cref="ITokenManager"/>, and replace
    /// the previous credentials if wanted.
    /// </summary>
    /// <param name="forceRefresh">Force to refresh the tokens, replacing the stored in cache.</param>
    /// <returns>Returns the <see cref="Token"/> for the Google Cloud if successfully</returns>
    public async Task<Token?> GetGoogleCloudTokensFromServer(bool forceRefresh = false) {
        try {
            _logger.LogInformation(LogEvents.Login, "Getting Google authentication tokens provided by Roger Server");

            var cloudtoken = await _cloudApi.GetAccessTokenByDesktopClientAsync(new GetAccessTokenInput {
                ProviderName = AuthorizationProviderType.Google.ToString(),
                ClientId = _rogerTenantProvider.GetProviderClientId(AuthorizationProviderType.Google)
            });

            if (cloudtoken != null) {
                _logger.LogInformation(LogEvents.Login, "Storing Google authentication tokens provided by Roger Server");

                var token = new Token {
                    AccessToken = cloudtoken.AccessToken,
                    RefreshToken = cloudtoken.RefreshToken,
                    Reference = Reference.RogerGoogle,
                    ExpiresOn = cloudtoken.ExpireTime
                };

                // The third argument replaces any token already stored under Reference.RogerGoogle.
                _tokenManager.AddToken(token, Reference.RogerGoogle, true);

                return token;
            }
        } catch (Exception ex) {
            _logger.LogError(LogEvents.Login, ex, "Error while getting the google tokens provided by Roger Server | Error={Error}", ex.Message);
            throw;
        }

        return null;
    }

    /// <summary>
    /// Open the Browser with the prompt UI and asking the user to login using the credentials of Google that are going to be used
    /// for storing Google Drive objects by FennoNo for User. The result is a Google Authorization Code which is used to
    /// connect to Roger Server and provide the Google Authorization Code. Roger server is in charge of
    /// performing the request to Google to access the required token and to replace the <see cref="FennoNo.RogerClient.Application.Shared.Authorization.Google.Dto.GoogleLoginUpdateByAuthorizationCode_InputDto"/>
    /// Token by the required ones.
    /// </summary>
    /// <param name="initializer">The initializer.</param>
    /// <param name="cancellation">The cancellation.</param>
    /// <returns>
    ///   Returns the authorization code.
    /// </returns>
    private async Task<string?> GetAuthorizationCodeAsync(GoogleAuthorizationCodeFlow.Initializer initializer, CancellationToken cancellation) {
        try {
            var clientId = _rogerTenantProvider.GetProviderClientId(AuthorizationProviderType.Google);
            // Built the same way as the code receiver's URI in the constructor; the two must stay
            // identical.
            var redirectUri = $"http://localhost:{_googleOptions.Value.UriRedirectPort}/";
            var scopes = string.Join(" ", initializer.Scopes);

            // Using the PKCE structure FLOW instead of passing the Client ID SECRET
            var authUri = OAuthPKCE.BuildAuthUrl(clientId, redirectUri, scopes);

            var authorizationCode = await _codeReceiver.CaptureAuthorizationCode(authUri, cancellation);

            // no authorization code retrieved
            if (string.IsNullOrEmpty(authorizationCode)) {
                _logger.LogWarning(LogEvents.Authentication, "Google authorization code not retrieved");
                return null;
            }

            // proceed to return the authorization code
            _logger.LogTrace(LogEvents.Authentication, "Google Authorization Code received");
            return authorizationCode;
        } catch (OperationCanceledException) {
            // handled on the top
            throw;
        } catch (Exception ex) {
            _logger.LogError(LogEvents.Authentication, ex, "Google authentication failed");
        }

        return null;
    }
}
