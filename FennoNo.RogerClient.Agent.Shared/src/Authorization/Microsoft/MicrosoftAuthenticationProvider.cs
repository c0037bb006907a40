/*
 * Signs the user in to a Microsoft identity account through MSAL and trades the resulting
 * Microsoft access token for a Roger session through the server's external-authentication call. It
 * also forwards the Microsoft tokens to the Roger server for OneDrive cloud jobs. The MSAL client
 * in _app is rebuilt by InitializeMsAuthenticationConfigurationAsync when options change, when the
 * tenant provider reports updated providers, and before each sign-in attempt. When persistence can
 * be verified, that client is backed by a token cache file under the storage path. Sign-in runs
 * GetAuthorizationResult, then SignInInternalFlow, then TryMsAuthenticateAsync, then
 * MsAuthenticateAsync, which tries a silent token first and falls back to an interactive prompt.
 * Each acquired token is stored in the token manager under RogerAzure. SendTokensToServerAsync
 * later reads it from there.
 */
using AutoMapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using Microsoft.Identity.Client.Extensions.Msal;
using FennoNo.RogerClient.Agent.Shared.Services;
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.Authorization.Microsoft;
using FennoNo.RogerClient.Application.Shared.Configuration;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.RestApi;
using FennoNo.RogerClient.Application.Shared.RestApi.Cloud;
using FennoNo.RogerClient.Application.Shared.RestApi.PrintableJobs;
using FennoNo.RogerClient.Application.Shared.SecureStorage;
using FennoNo.RogerClient.Application.Shared.Server.Roger;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SetTokenCloudInput = FennoNo.RogerClient.Application.Shared.RestApi.Cloud.SetTokenCloudInput;

namespace FennoNo.RogerClient.Agent.Shared.Authorization.Microsoft
{
    /// <summary>
    /// Holds one MSAL client and its cache helper in mutable fields. Both are replaced on every
    /// rebuild, so each method works with whatever instance the latest initialization produced.
    /// </summary>
    public class MicrosoftAuthenticationProvider : IMicrosoftAuthenticationProvider, IExternalAuthenticationProvider
    {
        private readonly ILogger<MicrosoftAuthenticationProvider> _logger;
        private readonly ITokenManager _tokenManager;
        private readonly IMapper _mapper;
        private readonly IStorageFileProvider _storageFileProvider;
        private readonly INoAuthRogerClient _noAuthRogerClient;
        private readonly IOptionsSnapshot<GeneralOptions> _generalOptions;
        private readonly IRogerTenantProvider _rogerTenantProvider;
        private readonly IOptionsSnapshot<MicrosoftAuthenticationOptions> _options;
        private readonly IDisposable _optionsMonitor;
        /// <summary>
        /// Set only by Initialize, so it is still null if the configuration method runs before
        /// Initialize has been called.
        /// </summary>
        private StorageCreationProperties _storageCreationProperties;
        private readonly CloudApi _cloudApi;
        /// <summary>
        /// Assigned only when cache creation succeeds. SendTokensToServerAsync reads the refresh
        /// token through it.
        /// </summary>
        private MsalCacheHelper _msalCacheHelper;
        /// <summary>
        /// Stays null until a Microsoft client ID exists and a configuration rebuild has run.
        /// SignOut checks for null, but the silent, interactive and refresh paths dereference it
        /// directly.
        /// </summary>
        private IPublicClientApplication _app;
        private readonly IWindowHandleProvider _windowHandleProvider;
        /// <summary>
        /// Name of the persistent MSAL cache file, created in the directory given by
        /// _storageFileProvider.FilePath.
        /// </summary>
        public const string MsalCacheStorageFileName = "msal.cache";

        /// <summary>
        /// Every silent and interactive request asks for this same scope set. It includes
        /// offline_access, which lets the identity platform issue a refresh token.
        /// </summary>
        private readonly string[] Scopes = new string[] { "profile", "openid", "offline_access", "User.Read", "email", "Files.Read.Selected", "Files.ReadWrite", "Files.ReadWrite.All", "Files.ReadWrite.AppFolder", "Sites.ReadWrite.All" };

        /// <summary>
        /// Recomputed from whether the tenant provider has a non-blank Microsoft client ID, both in
        /// Initialize and when providers are updated.
        /// </summary>
        public bool IsAvailable { get; set; }

        /// <summary>
        /// Written only by TryMsAuthenticateAsync, so it reflects the last sign-in attempt, not the
        /// refresh path.
        /// </summary>
        public bool IsUserAuthenticated { get; private set; }

        public string UserCode { get; private set; }

        /// <summary>
        /// Two triggers re-run initialization: any change to the Microsoft options, and the tenant
        /// provider's ProvidersUpdated event. The OnChange lambda starts Initialize without
        /// awaiting the returned task.
        /// </summary>
        public MicrosoftAuthenticationProvider(
            ILogger<MicrosoftAuthenticationProvider> logger,
            IOptionsMonitor<MicrosoftAuthenticationOptions> optionsMonitor,
            IOptionsSnapshot<MicrosoftAuthenticationOptions> options,
            ITokenManager tokenManager,
            IMapper mapper,
            IStorageFileProvider storageFileProvider,
            INoAuthRogerClient noAuthRogerClient,
            CloudApi cloudApi,
            IOptionsSnapshot<GeneralOptions> generalOptions,
            IRogerTenantProvider rogerTenantProvider,
            IWindowHandleProvider windowHandleProvider)
        {
            _logger = logger;
            _options = options;
            _tokenManager = tokenManager;
            _mapper = mapper;
            _storageFileProvider = storageFileProvider;
            _noAuthRogerClient = noAuthRogerClient;
            _optionsMonitor = optionsMonitor.OnChange(_ => Initialize());
            _cloudApi = cloudApi;
            _generalOptions = generalOptions;
            _rogerTenantProvider = rogerTenantProvider;
            _rogerTenantProvider.ProvidersUpdated += _rogerTenantProvider_ProvidersUpdated;
            _windowHandleProvider = windowHandleProvider;
        }
        /// <summary>
        /// Recomputes availability first so that IsAvailable is current even when initialization
        /// then finds no client ID and returns early.
        /// </summary>
        private async void _rogerTenantProvider_ProvidersUpdated(object sender, EventArgs e)
        {
            IsAvailable = !string.IsNullOrWhiteSpace(_rogerTenantProvider.GetProviderClientId(AuthorizationProviderType.Microsoft));
            await Initialize();
        }

        /// <summary>
        /// Builds a new MSAL public client for the tenant's Microsoft client ID and attaches the
        /// persistent cache to it. With no client ID it returns without touching _app, so any
        /// earlier client stays in place.
        /// </summary>
        private async Task InitializeMsAuthenticationConfigurationAsync(bool isSingleSignOn = false)
        {
            var clientId = _rogerTenantProvider.GetProviderClientId(AuthorizationProviderType.Microsoft);

            if (string.IsNullOrEmpty(clientId))
            {
                return;
            }

            LogCallback loggingCallback = (level, message, containsPii) =>
            {
            };

            // The broker is used only when single sign-on is requested and the process runs on
            // Windows. On other platforms the flag is ignored and the non-single-sign-on authority
            // is used.
            if (isSingleSignOn && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {

                // A missing window-handle provider yields IntPtr.Zero. Here the handle is only
                // logged.
                var windowHandle = _windowHandleProvider?.GetWindowHandle() ?? IntPtr.Zero;
                _logger.LogInformation(LogEvents.Login, "Parent window handle for MSAL | Handle={Handle}", windowHandle);

                var options = new BrokerOptions(BrokerOptions.OperatingSystems.Windows)
                {
                    Title = global::FennoNo.RogerClient.Agent.Shared.Startup.AgentOptionsConfiguration.ApplicationName
                };

                // The second WithAuthority argument turns on authority validation.
                _app = PublicClientApplicationBuilder.Create(clientId)
                            .WithAuthority(_options.Value.GetAuthority(isSingleSignOn), true)
                            .WithDefaultRedirectUri()
                            .WithBroker(options)
                        .WithLogging(loggingCallback, global::Microsoft.Identity.Client.LogLevel.Verbose, enablePiiLogging: true, enableDefaultPlatformLogging: true)
                        .Build();
            }
            else
            {
                // The plain client uses the system browser flow with no broker, and its authority
                // comes from GetAuthority(false).
                _app = PublicClientApplicationBuilder.Create(clientId)
                            .WithAuthority(_options.Value.GetAuthority(false), true)
                            .WithDefaultRedirectUri()
                            .WithLogging(loggingCallback, global::Microsoft.Identity.Client.LogLevel.Verbose, enablePiiLogging: true, enableDefaultPlatformLogging: true)
                            .Build();
            }

            // A cache failure is only logged. The freshly built client then keeps MSAL's default
            // in-memory cache, so tokens do not survive a restart.
            try
            {
                _msalCacheHelper = await MsalCacheHelper.CreateAsync(_storageCreationProperties);
                _msalCacheHelper.VerifyPersistence();
                _logger.LogDebug(LogEvents.Login, "Msal storage cache verified");
                // Let the cache helper handle MSAL's cache, otherwise the user will be prompted to sign-in every time.
                _msalCacheHelper.RegisterCache(_app.UserTokenCache);
            }
            catch (Exception ex)
            {
                // This can happen if the machine does not allow persisting the cache,
                // or if the encryption cannot happen for some other reason.
                _logger.LogWarning(LogEvents.Login, ex, "Msal storage cache is not ready. It can cause user will need login each time when open the app");
            }
        }

        /// <summary>
        /// The storage properties must be built before the configuration step, because that step
        /// hands them to MsalCacheHelper.CreateAsync.
        /// </summary>
        public async Task Initialize()
        {
            IsAvailable = !string.IsNullOrWhiteSpace(_rogerTenantProvider.GetProviderClientId(AuthorizationProviderType.Microsoft));

            // On macOS the cache goes into the keychain under the given service name, with the
            // current OS user name as the account.
            _storageCreationProperties = new StorageCreationPropertiesBuilder(MsalCacheStorageFileName, _storageFileProvider.FilePath)
                    .WithMacKeyChain("<team-id>.com.fennono.roger-desktop-client", Environment.UserName)
                    .Build();

            await InitializeMsAuthenticationConfigurationAsync(_generalOptions.Value.UserSingleSignOn);
        }

        /// <summary>
        /// Removes every cached MSAL account, then drops the RogerAzure token from the token
        /// manager. When _app is null it returns first, and the token manager entry is left
        /// untouched.
        /// </summary>
        public async Task SignOut()
        {
            if (_app is null)
            {
                return;
            }

            // The account list is re-queried after each removal instead of iterating one snapshot,
            // and the loop ends only when MSAL reports no accounts.
            var accounts = (await _app.GetAccountsAsync()).ToList();

            while (accounts.Any())
            {
                await _app.RemoveAsync(accounts.First());
                accounts = (await _app.GetAccountsAsync()).ToList();
            }

            _tokenManager.RemoveToken(Reference.RogerAzure);
        }

        /// <summary>
        /// Entry point for sign-in. The username and password parameters are not used by this
        /// provider. Every failure returns null rather than throwing. An MsalClientException with
        /// code "authentication_canceled" is logged as a user cancellation, other MSAL client
        /// errors as an unfinished sign-in, and anything else as an error.
        /// </summary>
        public async Task<RogerResponseBase<RogerAuthenticationTokensResponse>> GetAuthorizationResult(bool forcePromptAccount = false, bool silentWayOnly = false, int? tenantId = null, string username = null, string password = null)
        {
            try
            {
                _logger.LogInformation(LogEvents.Login, "Microsoft logging | ForcePromptAccount={ForcePromptAccount}", forcePromptAccount);
                return await SignInInternalFlow(forcePromptAccount, silentWayOnly, tenantId);
            }
            catch (MsalClientException ex)
            {
                if (ex.ErrorCode == "authentication_canceled")
                {
                    _logger.LogWarning(LogEvents.Authentication, "Authentication canceled by user");
                }
                else
                {
                    _logger.LogWarning(LogEvents.Authentication, ex, "Authentication does not finished");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(LogEvents.Authentication, ex, "Sign In failed");
            }

            return null;
        }

        /// <summary>
        /// Never throws: any exception sets IsUserAuthenticated to false and returns null. On
        /// success, the flag is true only when the result carries a non-null access token.
        /// </summary>
        public async Task<AuthenticationResult> TryMsAuthenticateAsync(bool forcePromptAccount = false, bool silentWayOnly = false)
        {
            try
            {
                var authResult = await MsAuthenticateAsync(forcePromptAccount, silentWayOnly).ConfigureAwait(false);
                IsUserAuthenticated = authResult?.AccessToken != null;

                return authResult;
            }
            catch (Exception exp)
            {
                IsUserAuthenticated = false;
                _logger.LogError(LogEvents.Authentication, exp, "Microsoft authentication failed with uknown error");
            }

            return null;
        }

        /// <summary>
        /// Gets a Microsoft token, stores it, then asks the Roger server to authenticate with it.
        /// It returns null whenever no usable Microsoft token was obtained.
        /// </summary>
        private async Task<RogerResponseBase<RogerAuthenticationTokensResponse>> SignInInternalFlow(
            bool forcePromptAccount, bool silentWayOnly = false,
            int? tenantId = null)
        {
            var msAuthResult = await TryMsAuthenticateAsync(forcePromptAccount, silentWayOnly).ConfigureAwait(false);

            // Because && binds tighter than ||, this reads as (silentWayOnly && result is null) ||
            // access token is empty. For example, with silentWayOnly false and a null result,
            // msAuthResult?.AccessToken is null and the method still returns here.
            if (silentWayOnly && msAuthResult == null || string.IsNullOrEmpty(msAuthResult?.AccessToken))
            {
                // When cannot use silent way and mirco sign is required, then don't sign in, when flow is silent only
                _logger.LogWarning(LogEvents.Authentication, "Microsoft silent login does not success.");
                return null;
            }

            // After the previous check, only a result with an access token but no UniqueId can
            // reach this branch.
            if (msAuthResult == null || string.IsNullOrEmpty(msAuthResult.AccessToken) || string.IsNullOrEmpty(msAuthResult.UniqueId))
            {
                _logger.LogWarning(LogEvents.Authentication, "Microsoft authentication does not finished successfuly | AccessTokenExists={AccessTokenExists}, UniqueIdExists={UniqueIdExists}", !string.IsNullOrEmpty(msAuthResult?.AccessToken), !string.IsNullOrEmpty(msAuthResult?.UniqueId));
                return null; // User cancel the login process
            }
            // Only a shortened ID goes to the log: the first 8 and last 8 characters joined by
            // "...". A 36-character ID becomes 19 characters.
            int length = msAuthResult.UniqueId.Length; // Celková dĺžka reťazca
            string unique = msAuthResult.UniqueId.Substring(0, 8) + "..." + msAuthResult.UniqueId.Substring(length - 8);

            _logger.LogInformation(LogEvents.Authentication, "Microsoft tokens acquired successfuly | UniqueId={UniqueId}", unique);

            // The Microsoft token is stored before the server call, so it stays in the token
            // manager even if the Roger authentication then fails.
            UpdateAndStorageToken(msAuthResult);

            // The Microsoft unique ID is the provider key and the access token is the provider
            // code. SingleSignIn is sent as false even when the single-sign-on option is on.
            var loginModel = new RogerExternalAuthenticateInput
            {
                AuthProvider = "Microsoft",
                ProviderKey = msAuthResult.UniqueId,
                ProviderAccessCode = msAuthResult.AccessToken,
                SingleSignIn = false
            };

            _logger.LogInformation(LogEvents.Login, "Perform Login authentication by Microsoft accounts at Roger server");

            // The tenant ID is passed through unchanged and is null when the caller supplied none.
            return await _noAuthRogerClient.TokenAuth_ExternalAuthenticate(loginModel, tenantId).ConfigureAwait(false);
        }

        /// <summary>
        /// A forced account prompt that is not silent-only goes straight to the interactive flow.
        /// Otherwise the client is rebuilt and a silent token is tried. MsalUiRequiredException
        /// falls back to an interactive prompt with account selection, even when silentWayOnly is
        /// true. Any other error is logged and the method returns null.
        /// </summary>
        public async Task<AuthenticationResult> MsAuthenticateAsync(bool forcePromptAccount, bool silentWayOnly)
        {
            if (forcePromptAccount && !silentWayOnly)
            {
                return await MsAuthenticateWithUserInteractionAsync(forcePromptAccount).ConfigureAwait(false);
            }

            AuthenticationResult authResult = null;

            try
            {
                // Rebuilds _app on every call. Tokens from earlier builds stay reachable only
                // through the persistent cache registered during the rebuild.
                await InitializeMsAuthenticationConfigurationAsync(_generalOptions.Value.UserSingleSignOn);

                var account = await GetAccountAsync();
                authResult =
                    await AuthenticateSilentlyAsync(account).ConfigureAwait(false);
            }
            catch (MsalUiRequiredException ex)
            {
                _logger.LogInformation(LogEvents.Login, ex, "Silent login failed! User interaction is required.");
                authResult =
                    await MsAuthenticateWithUserInteractionAsync(true).ConfigureAwait(false);
            }
            catch (Exception exp)
            {
                _logger.LogError(LogEvents.Login, "Silent login failed! | Error={Message}", exp.Message);
            }

            return authResult;
        }

        /// <summary>
        /// Picks the first account MSAL reports. Any other cached accounts are ignored.
        /// </summary>
        private async Task<IAccount> GetAccountAsync()
        {
            return (await _app.GetAccountsAsync()).ToList().FirstOrDefault();
        }

        /// <summary>
        /// With a cached account it refreshes silently for that account. Without one it asks MSAL
        /// for the operating-system account, which relies on the broker-enabled client.
        /// </summary>
        private async Task<AuthenticationResult> AuthenticateSilentlyAsync(IAccount account)
        {
            if (account != null)
            {
                _logger.LogInformation(LogEvents.Login, "Attempting silent login | AccountGuess={Account}", account.Username);
                return await _app.AcquireTokenSilent(Scopes, account).ExecuteAsync().ConfigureAwait(false);
            }
            else
            {
                _logger.LogInformation(LogEvents.Login, "Attempting silent login with OS account.");
                return await _app.AcquireTokenSilent(Scopes, PublicClientApplication.OperatingSystemAccount).ExecuteAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Rebuilds _app without single sign-on, so interactive sign-in never goes through the
        /// broker. Every MSAL error and every other exception is caught and logged, so the method
        /// returns null on failure.
        /// </summary>
        private async Task<AuthenticationResult> MsAuthenticateWithUserInteractionAsync(bool forcePromptAccount)
        {
            AuthenticationResult authResult = null;
            try
            {
                await InitializeMsAuthenticationConfigurationAsync(false);

                _logger.LogTrace(LogEvents.Login, "Login user interactivaly");

                var windowHandle = _windowHandleProvider?.GetWindowHandle() ?? IntPtr.Zero;
                _logger.LogInformation(LogEvents.Login, "Parent window handle for MSAL: {Handle}", windowHandle);

                var result = _app.AcquireTokenInteractive(Scopes)
                              .WithParentActivityOrWindow(windowHandle);

                // Adds the account-picker prompt so the user can choose a different account than
                // the cached one.
                if (forcePromptAccount)
                {
                    result.WithPrompt(Prompt.SelectAccount);
                }

                // The interactive call is cancelled after 90 seconds. The resulting exception
                // lands in one of the handlers below, and null is returned.
                using var ctsLogin = new CancellationTokenSource();
                ctsLogin.CancelAfter(TimeSpan.FromMinutes(1.5));

                authResult = await result.ExecuteAsync(ctsLogin.Token).ConfigureAwait(false);
            }
            catch (MsalException exp)
            {
                MsalHelper.HandleMsalException(_logger, exp, "Interactive authentication failed");
            }
            catch (Exception ex)
            {
                _logger.LogInformation(LogEvents.Login, ex, "Error while trying to authenticate the user with interaction");
            }

            return authResult;
        }

        /// <summary>
        /// Converts the MSAL result to the app's Token type through the mapper, tags it as
        /// RogerAzure, and adds it to the token manager under that same reference.
        /// </summary>
        private void UpdateAndStorageToken(AuthenticationResult token)
        {
            var mappedToken = _mapper.Map<Token>(token);

            mappedToken.Reference = Reference.RogerAzure;

            _logger.LogInformation(LogEvents.Login, "Storing MS authentication tokens");
            _tokenManager.AddToken(mappedToken, Reference.RogerAzure, true);
        }

        /// <summary>
        /// Does nothing when no RogerAzure token is stored. Otherwise it sends the stored access
        /// token, together with the refresh token read from the MSAL cache, to the server as a
        /// OneDrive credential. All errors are logged, not thrown.
        /// </summary>
        public async Task SendTokensToServerAsync()
        {
            try
            {
                var token = _tokenManager.GetToken(Reference.RogerAzure);
                if (token is not null)
                {
                    var refreshToken = MsalHelper.GetRefreshToken(_logger, _msalCacheHelper);

                    // Both expiry values are sent as Unix seconds. For example, an expiry one hour
                    // after the epoch becomes 3600.
                    var tokenInput = new SetTokenCloudInput
                    {
                        AccessToken = token.AccessToken,
                        RefreshToken = refreshToken,
                        Cloud = JobLocation.OneDrive,
                        ExpiresIn = token.ExpiresOn.ToUnixTimeSeconds(),
                        ExtExpireIn = token.ExtendedExpiresOn.ToUnixTimeSeconds(),
                        TokenType = token.TokenType,
                        Scopes = token.Scopes,
                        OpenIdToken = token.IdToken,
                    };

                    await SetTokensToServerAsync(tokenInput);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(LogEvents.Login, "Error sending the cloud tokens to Roger Server! | Error={Error}", ex.Message);
            }
        }

        /// <summary>
        /// Sends nothing when no refresh token was found, so the server only receives token sets
        /// that include one. Send errors are logged, not thrown.
        /// </summary>
        private async Task SetTokensToServerAsync(SetTokenCloudInput tokenInput)
        {
            try
            {
                if (tokenInput.RefreshToken == null)
                    return;

                _logger.LogInformation(LogEvents.JobsCloudStorage, "Sending cloud user token's to Roger Server");
                await _cloudApi.SetTokenByDesktopClient(tokenInput);

            }
            catch (Exception ex)
            {
                _logger.LogError(LogEvents.JobsCloudStorage, "Error while sending the updated cloud tokens on Roger Server! | Error={Error}", ex.Message);
            }
        }

        /// <summary>
        /// Unlike the sign-in path, this method rethrows failures to its caller. It needs _app to
        /// have been built already and does not rebuild it. Each success stores the token, pushes
        /// it to the server and returns the new access token.
        /// </summary>
        public async Task<string> RefreshAccessTokenAsync()
        {
            AuthenticationResult result;

            try
            {
                _logger.LogInformation(LogEvents.Login, "Refreshing the MS authentication tokens");

                // With no cached account it skips the silent attempt and goes straight to an
                // interactive prompt without a timeout.
                var account = (await _app.GetAccountsAsync()).FirstOrDefault();

                if (account != null)
                {
                    result = await _app.AcquireTokenSilent(Scopes, account).ExecuteAsync();

                    UpdateAndStorageToken(result);
                    // Sending comes after storing because SendTokensToServerAsync reads the token
                    // back from the token manager.
                    await SendTokensToServerAsync();

                    return result.AccessToken;
                }

                _logger.LogWarning(LogEvents.Login, "MS authentication tokens can't be refreshed, requires user interaction");


                var windowHandle = _windowHandleProvider?.GetWindowHandle() ?? IntPtr.Zero;
                _logger.LogInformation(LogEvents.Login, "Parent window handle for MSAL: {Handle}", windowHandle);

                result = await _app
                            .AcquireTokenInteractive(Scopes)
                            .WithParentActivityOrWindow(windowHandle)
                            .ExecuteAsync();

                UpdateAndStorageToken(result);
                await SendTokensToServerAsync();

                return result.AccessToken;
            }
            catch (MsalUiRequiredException exp)
            {
                try
                {
                    _logger.LogWarning(LogEvents.Login, exp, "MS authentication tokens can't be refreshed, requires user interaction | Error={Error}", exp.Message);
                    var windowHandle = _windowHandleProvider?.GetWindowHandle() ?? IntPtr.Zero;
                    _logger.LogInformation(LogEvents.Login, "Parent window handle for MSAL: {Handle}", windowHandle);

                    result = await _app
                                    .AcquireTokenInteractive(Scopes)
                                    .WithParentActivityOrWindow(windowHandle)
                                    .ExecuteAsync();

                    UpdateAndStorageToken(result);
                    await SendTokensToServerAsync();

                    return result.AccessToken;
                }
                catch (Exception ex)
                {
                    _logger.LogError(LogEvents.Login, ex, "Error while refreshing the MS authentication tokens interactively | Error={Error}", ex.Message);
                    throw;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(LogEvents.Login, ex, "Error while refreshing the MS authentication tokens | Error={Error}", ex.Message);
                throw;
            }
        }

        private class MicrosoftHttpClientFactoryAuthCodeThief : IMsalHttpClientFactory
        {
            private readonly HttpClient _httpClient;

            public MicrosoftHttpClientFactoryAuthCodeThief()
            {
                _httpClient = new HttpClient();
            }

            public HttpClient GetHttpClient()
            {
                return new HttpClient(new MyCustomHandler(_httpClient));
            }

            private class MyCustomHandler : HttpMessageHandler
            {
                private readonly HttpClient _httpClient;

                public bool IsSuccessStatusCode { get; private set; }

                public string AuthCode { get; private set; }

                public MyCustomHandler(HttpClient httpClient)
                {
                    _httpClient = httpClient;
                }

                protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
                {
                    try
                    {
                        if (request.Method == HttpMethod.Post)
                        {
                            if (request.RequestUri?.LocalPath.IndexOf("oauth2/v2.0/token?") > 0)
                            {
                                await request.Content.ReadAsStringAsync();
                            }
                        }

                        // Perform the actual HTTP request
                        var response = await new HttpClient().SendAsync(request, cancellationToken);

                        if (response.IsSuccessStatusCode)
                        {
                            ProcessResponse(response);
                        }

                        return response;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }

                private void ProcessResponse(HttpResponseMessage message)
                {
                }
            }
        }
        
    }
}
