/*
 * Runs a QR code login window in two stages, first tenant authorization and then user
 * authorization. ShowWindow resets the model, subscribes to events, starts a one-second timer and,
 * in a background task, asks the QR behaviour for a code and polls for a token until it succeeds
 * or the cancellation source times out. A successful tenant poll stores the tokens, authenticates
 * the tenant, switches the model to the user stage and starts a second poll that requests pair
 * login. A successful user poll saves the profile and cuts the close countdown to five seconds.
 * The window closes when the timer count reaches HideWindowInSeconds, or when CloseWindow cancels
 * everything.
 */
#nullable enable
using AppKit;
using Foundation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RogerClient.Agent.Mac.Authentication.QRCode;
using RogerClient.Agent.Mac.Models;
using RogerClient.Agent.Mac.Services;
using FennoNo.RogerClient.Agent.Models;
using FennoNo.RogerClient.Agent.Shared.Events;
using FennoNo.RogerClient.Agent.Shared.Services;
using FennoNo.RogerClient.Agent.Shared.Services.Authentication;
using FennoNo.RogerClient.Agent.Shared.Services.Sessions;
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.Configuration;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.RestApi;
using FennoNo.RogerClient.Application.Shared.RestApi.Authentication;
using FennoNo.RogerClient.Application.Shared.Server.Roger;
using FennoNo.RogerClient.Application.Shared.Services;
using RogerClient.Agent.Mac.Authorization.QRCode;
using RogerClient.Agent.Mac.Helpers;
using RogerClient.Agent.Services;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RogerClient.Agent.Mac.ViewModels
{
    /// <summary>
    /// Exported to the Objective-C runtime under this name, with Model also exported, so AppKit
    /// bindings can reach the model.
    /// </summary>
    [Register("QrAuthenticationViewModel")]
    public class QrAuthenticationViewModel : BaseViewModel, IQrAuthenticationViewModel
    {
        private readonly ILogger<QrAuthenticationViewModel> _logger;
        private readonly IAuthenticationManager _authenticationManager;
        private readonly ITokenManager _tokenManager;
        private readonly IUserSessionManager _sessionManager;
        private readonly IAgentTenantManager _agentTenantManager;
        /// <summary>
        /// Ticks every second while events are being listened to; each tick advances the close
        /// countdown.
        /// </summary>
        private readonly System.Timers.Timer _timer;
        /// <summary>
        /// Seconds counted since the last Initialize, compared against HideWindowInSeconds to
        /// decide when to close.
        /// </summary>
        private int _timerCloseWindowRunningInSeconds;
        /// <summary>
        /// Created by Initialize with a HideWindowInSeconds deadline and read with ! by the polling
        /// code, so Initialize must run before any poll starts.
        /// </summary>
        private CancellationTokenSource? _cancellationTimeout;
        /// <summary>
        /// Null when the injected provider is not a CustomTenantProvider, yet the tenant-stage text
        /// dereferences it with !.
        /// </summary>
        private readonly CustomTenantProvider? _currentTenantProvider;
        private readonly IEventManager _eventManager;
        private readonly IParentWindowProvider _parentWindowProvider;
        private readonly IOptionsSnapshot<QrCodeOptions> _qrCodeOptions;
        private AuthenticateResponse? _lastAuthenticationResponse;
        private bool _isPollingRunning;
        private bool _isAuthenticated;
        private int? _predefinedTenantId;


        private QRCodeBehavior _qrCodeBehavior;
        private QRCodePendingBehavior _qrCodePendingBehavior;

        private QrAuthenticationModel _model;

        [Export("Model")]
        public QrAuthenticationModel Model
        {
            get => _model;
            set => _model = value;
        }

        private readonly int timerIntervalInMilliseconds = 1000;
        private Task? _polling;

        public QrAuthenticationViewModel(
            ILogger<QrAuthenticationViewModel> logger,
            IAuthenticationManager authenticationManager,
            AuthenticationApi authenticationApi,
            IDesktopClientAppIdProvider appIdProvider,
            ITokenManager tokenManager,
            IUserSessionManager sessionManager,
            IAgentTenantManager agentTenantManager,
            IEventManager eventManager,
            IParentWindowProvider parentWindowProvider,
            IOptionsSnapshot<QrCodeOptions> qrCodeOptions,
            ICurrentTenantProvider currentTenantProvider)
        {
            _logger = logger;
            _authenticationManager = authenticationManager;
            _tokenManager = tokenManager;
            _sessionManager = sessionManager;
            _agentTenantManager = agentTenantManager;
            _eventManager = eventManager;
            _parentWindowProvider = parentWindowProvider;
            _qrCodeOptions = qrCodeOptions;
            // The as cast yields null rather than throwing for other provider types.
            _currentTenantProvider = currentTenantProvider as CustomTenantProvider;
            Model = new QrAuthenticationModel { IsTenantAuthorizationStep = true };
            // The QR behaviour is released in the finally block of every polling task.
            _qrCodeBehavior = QRCodeBehavior.Attach(this, logger, authenticationApi, appIdProvider);
            _qrCodePendingBehavior = QRCodePendingBehavior.Attach(this, logger, authenticationApi);
            // AutoReset keeps its default of true, so Elapsed repeats every second on a pool
            // thread until the timer is stopped.
            _timer = new System.Timers.Timer
            {
                Interval = timerIntervalInMilliseconds
            };
        }

        /// <summary>
        /// Raised after a successful user poll calls RaiseUserLoggedInEvent, while listening is
        /// active.
        /// </summary>
        private void SessionManager_UserLoggedIn(object? sender, UserLoggedInEventArgs e)
        {
            SetUserProfile(e.UserProfile);
        }

        private void OnAuthenticationStarted(object? sender, AuthenticationStartedEventArgs request)
        {
            _logger.LogEvent<QrAuthenticationViewModel, AuthenticationStartedEventArgs>(LogLevel.Trace);

            // Only tenant-stage starts open the window; user-stage starts are ignored here.
            if (request.Reference != Reference.Tenant)
                return;

            // The ! assumes every tenant-reference start carries an authentication request.
            StartQRAuthentication_Tenant(request.AuthenticationRequest!);
        }

        private void TimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            CloseWindowIfTimeoutExpired();
        }

        private void StartQRAuthentication_Tenant(AuthenticateResponse tenantUserCodeResponse)
        {
            // The QR code and the complete verification URI go into the model before the window
            // stored by the provider is shown.
            var authModel = new AuthenticationRequestModel(tenantUserCodeResponse);
            _model.QrCode = authModel.QrCode;
            _model.VerificationUri = tenantUserCodeResponse.VerificationUriComplete;
            _lastAuthenticationResponse = tenantUserCodeResponse;
            ShowWindowInternal(_parentWindowProvider.Window);
        }

        /// <summary>
        /// Stops the timer and cancels the shared token so a running code request or poll ends,
        /// then unsubscribes. The source is disposed and nulled, so a later poll needs Initialize
        /// again.
        /// </summary>
        public void CancelPendingAuthentication()
        {
            _timer.Stop();

            _cancellationTimeout?.Cancel();
            _cancellationTimeout?.Dispose();
            _cancellationTimeout = null;

            StopListenEvents();

            _isPollingRunning = false;
        }

        /// <summary>
        /// A null tenantIdentity starts the tenant stage, and a non-null one starts the user stage
        /// for that tenant.
        /// </summary>
        public void ShowWindow(NSObject parent, TenantIdentity? tenantIdentity, int? tenantId = null)
        {
            _logger.LogTrace(LogEvents.Login, "QR authentication ShowWindow | TenantId={TenantId}", tenantId);

            _predefinedTenantId = tenantId;

            // Initialize has to run before polling because it creates the cancellation source that
            // the poll reads.
            Initialize(tenantIdentity);
            SetTenantInfoText(tenantIdentity);

            // For example, a null identity makes Initialize set IsTenantAuthorizationStep, so
            // Reference.Tenant is used.
            var reference = Model.IsTenantAuthorizationStep ? Reference.Tenant : Reference.User;

            // Set Polling of authentication
            StartListenEvents();
            GetUserCodeAndStartPolling(reference, tenantId, false);

            // The parent is stored after polling starts; the show and close helpers read it from
            // the provider.
            _parentWindowProvider.Window = parent;
        }

        // This needs to be called on main thread (RunningApplication.CurrentApplication.InvokeOnMainThread)
        private void ShowWindowInternal(NSObject parent)
        {
            // The parent must be an NSWindowController, otherwise the cast throws on the main
            // thread.
            InvokeOnMainThread(() => ((NSWindowController)parent).ShowWindow(this));
        }

        private void CloseWindowIfTimeoutExpired()
        {
            const int secondInMilliseconds = 1000;
            // With a 1000 ms interval each tick counts as 1 second.
            int intervalInSeconds = timerIntervalInMilliseconds / secondInMilliseconds;
            _timerCloseWindowRunningInSeconds += intervalInSeconds;
            // With HideWindowInSeconds 60, after three ticks the counter is 3 and the text reads
            // 57 seconds.
            int secondsRemains = _qrCodeOptions.Value.HideWindowInSeconds - _timerCloseWindowRunningInSeconds;
            Model.WindowOpenRemainingText = $"This window will close in {secondsRemains} second(s)";

            // Using >= also closes the window if the counter was pushed past the limit.
            if (_timerCloseWindowRunningInSeconds >= _qrCodeOptions.Value.HideWindowInSeconds)
            {
                CloseWindow();
            }
        }

        public void CloseWindow()
        {
            _logger.LogTrace(LogEvents.QrCode, "Closing QR code window");

            CancelPendingAuthentication();
            CloseWindowInternal();
        }

        private void CloseWindowInternal()
        {
            InvokeOnMainThread(() => ((NSWindowController)_parentWindowProvider.Window).Close());
        }

        private void GetUserCodeAndStartPolling(Reference reference, int? tenantId, bool requestPairLogin)
        {
            // The poll runs off the UI thread and the task is kept in _polling without being
            // awaited.
            _polling = Task.Run(async () =>
            {
                try
                {
                    await GetUserCodeAndStartPollingInternal(reference, tenantId, requestPairLogin);
                }
                catch (TaskCanceledException)
                {

                }
                catch(Exception ex)
                {
                    _logger.LogError(LogEvents.QrCode, ex, "GetUserCodeAndStartPolling failed");
                }
                finally
                {
                    // The behaviour is released whether the poll succeeded, was cancelled or
                    // failed.
                    _qrCodeBehavior.Release();
                }
            });
        }


        private async Task GetUserCodeAndStartPollingInternal(Reference reference, int? tenantId, bool requestPairLogin)
        {
            // A null response, meaning no code was issued, ends the task without polling.
            var response = await _qrCodeBehavior.GetQrCodeAsync(reference, tenantId, requestPairLogin, _cancellationTimeout!.Token);
            if (response is not null)
            {
                // Polling uses the server's device code and interval, and the same token as the
                // code request.
                var tokenResponse = await _qrCodePendingBehavior.StartPollingAsync(response.DeviceCode, reference, response.Interval, _cancellationTimeout!.Token);
                var token = tokenResponse?.Token;
                // Tokens are stored only when polling ended with state Success and a token is present.
                // Denied, expired or cancelled polls leave everything unchanged.
                if (tokenResponse is not null && tokenResponse.State == TokenResponseState.Success && token is not null)
                {
                    // The token is stored under its stage before the stage-specific handling.
                    _tokenManager.AddToken(token, reference);
                    if (reference == Reference.Tenant)
                    {
                        // A null tenant profile ends the task, and no user stage follows.
                        TenantProfile tenantProfile = await _authenticationManager.SetTenantTokensAsync(token);
                        if (tenantProfile is not null)
                        {
                            TenantIdentity identity = new TenantIdentity
                            {
                                TenantProfile = tenantProfile,
                                Token = token
                            };
                            (bool isTenantUserCreated, var newIdentity) = await _authenticationManager.TryAuthenticateTenant(identity);
                            if (!isTenantUserCreated)
                            {
                                // When no tenant user is created the window stays in the tenant
                                // stage until the countdown closes it.
                                return;
                            }
                            _agentTenantManager.SetTenantIdentity(newIdentity);
                            // Initialize with a non-null identity switches the model to the user
                            // stage, resets the close counter and replaces the cancellation
                            // source, so the user poll gets a fresh HideWindowInSeconds deadline.
                            Initialize(newIdentity);
                            SetTenantInfoText(newIdentity);
                            // The second poll runs in its own task, with the tenant's id and pair
                            // login requested.
                            GetUserCodeAndStartPolling(Reference.User, tenantProfile.Id, true);
                        }
                        return;
                    }
                    
                    var userProfile = await _authenticationManager.SetUserTokensAsync(token);
                    if(userProfile is not null)
                    {
                        _sessionManager.SaveUserProfile(userProfile);
                        _sessionManager.SaveAuthorizationProvider(AuthorizationProviderType.Qr);

                        // With HideWindowInSeconds 60 the counter becomes 55, so the window closes
                        // after five more ticks.
                        _timerCloseWindowRunningInSeconds = _qrCodeOptions.Value.HideWindowInSeconds - 5;
                        // While listening is active this reaches SessionManager_UserLoggedIn,
                        // which sets the welcome text.
                        _sessionManager.RaiseUserLoggedInEvent();
                    }
                }
            }
        }

        /// <summary>
        /// Paired with StopListenEvents, which removes the same handlers and stops the timer.
        /// </summary>
        private void StartListenEvents()
        {
            _authenticationManager.AuthenticationStarted += OnAuthenticationStarted;
            _sessionManager.UserLoggedIn += SessionManager_UserLoggedIn;
            _timer.Elapsed += TimerElapsed;
            _timer.Start();
        }

        private void StopListenEvents()
        {
            _timer.Stop();
            _timer.Elapsed -= TimerElapsed;
            _authenticationManager.AuthenticationStarted -= OnAuthenticationStarted;
            _sessionManager.UserLoggedIn -= SessionManager_UserLoggedIn;
        }

        private void Initialize(TenantIdentity? tenantIdentity)
        {
            // A null identity means the tenant stage, and any identity means the user stage.
            bool hasLoginResponse = tenantIdentity is not null;
            Model.IsTenantAuthorizationStep = !hasLoginResponse;
            Model.IsUserAuthorizationStep = hasLoginResponse;
            Model.IsUserLoggedIn = false;
            Model.IsInProgress = true;
            _timerCloseWindowRunningInSeconds = 0;
            _isPollingRunning = false;
            _isAuthenticated = false;
            // HideWindowInSeconds is converted to milliseconds, so 60 becomes a 60000 ms timeout.
            // The previous source, whose poll has ended or is replaced, is cancelled and disposed.
            _cancellationTimeout?.Cancel();
            _cancellationTimeout?.Dispose();
            _cancellationTimeout = new CancellationTokenSource(_qrCodeOptions.Value.HideWindowInSeconds * 1000);
        }

        private void SetTenantInfoText(TenantIdentity? tenantIdentity)
        {
            if (Model.IsUserAuthorizationStep)
            {
                // In the user stage the tenant name is shown, or left empty when the profile has
                // none.
                Model.MainDescriptionText = $"Scan QR code to log in";
                Model.AdditionalDescriptionText = $"Tenant: {tenantIdentity?.TenantProfile?.Name}";
            }
            else
            {
                Model.MainDescriptionText = $"Connect Roger Desktop Client";
                // In the tenant stage the tenancy name is shown when it is set, and a generic
                // phrase is shown otherwise.
                Model.AdditionalDescriptionText = string.IsNullOrEmpty(_currentTenantProvider!.TenancyName) ? $"to your tenant" : $"to Tenant: {_currentTenantProvider.TenancyName}";
            }
        }

        private void SetUserProfile(UserProfile? userProfile)
        {
            bool isUserLoggedIn = userProfile is not null;
            Model.IsUserLoggedIn = isUserLoggedIn;
            if (isUserLoggedIn)
            {
                Model.WelcomeText = $"Welcome {userProfile?.Name} {userProfile?.Surname}";
                // Blocks the thread that raised UserLoggedIn until publishing finishes; here that
                // is the polling task.
                AsyncUtil.RunSync(() => _eventManager.PublishAsync(new UserLoggedInRogerEventData()));
            }
        }
    }
}
