/*
 * Drives a macOS sign-in window that signs a user in with tenancy name, username and password,
 * then pairs the desktop client and opens a session. SetInitialView and SetChosenAccountType move
 * the bound Model between an account-type step and a credentials step. Login fills the Model and
 * hands the work to LoginInternalHandled on the thread pool. That path resolves a tenant id and
 * asks the authentication provider for tokens. It then either opens the two-factor window, which
 * later calls back SetVerificationCodeAndAuthorizeAsync, or goes straight to
 * AuthorizeDesktopClient. Status text, progress and tenant-editing flags on Model are shared by
 * all these steps and are reset when a step ends.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using AppKit;
using AutoMapper;
using Foundation;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using RogerClient.Agent.Mac.Models;
using RogerClient.Agent.Services;
using FennoNo.RogerClient.Agent.Shared.Authorization.DesktopClient;
using FennoNo.RogerClient.Agent.Shared.Authorization.FennoNo;
using FennoNo.RogerClient.Agent.Shared.Localization;
using FennoNo.RogerClient.Agent.Shared.Services;
using FennoNo.RogerClient.Agent.Shared.Services.Authentication;
using FennoNo.RogerClient.Agent.Shared.Services.Sessions;
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.Server.Roger;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.Account;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;

namespace RogerClient.Agent.Mac.ViewModels
{
    /// <summary>
    /// Registered with the Objective-C runtime under the class name so AppKit bindings can reach
    /// the exported Model.
    /// </summary>
    [Register(nameof(CredentialsAuthenticationViewModel))]
    public class CredentialsAuthenticationViewModel : BaseViewModel, ICredentialsAuthenticationViewModel
    {
        #region CredentialsAuthenticationViewModel members 

        private readonly ILogger<CredentialsAuthenticationViewModel> _logger;
        private readonly INoAuthRogerClient _noAuthRogerClient;
        private readonly IUserSessionManager _userSessionManager;
        private readonly IAuthenticationManager _authenticationManager;
        private readonly IFennoNoAuthenticationProvider _fennoNoAuthenticationProvider;
		private readonly ITwoFactorAuthenticationViewModel _twoFactorAuthenticationViewModel;
		private readonly IEventManager _eventManager;
        private readonly IStringLocalizer<Roger> _localizer;
        private readonly IAgentTenantManager _agentTenantManager;
        private readonly IDesktopClientAuthenticationProvider _desktopClientAuthenticationProvider;
		private readonly IMapper _mapper;
		/// <summary>
		/// Kept by ShowWindow; CloseWindow closes it and Process2FAAuthentication passes it as the
		/// parent of the two-factor window.
		/// </summary>
		private LoginCredentialsWindow _loginCredentialsWindow;

        /// <summary>
        /// Placeholder status while a login runs; AuthorizeDesktopClient compares against it to
        /// tell whether a more specific message has already replaced it.
        /// </summary>
        private const string LoggingInMessage = "Logging in";
        /// <summary>
        /// Set by ShowWindow; when not null it is used as the tenant id directly and the server
        /// lookup by tenancy name is skipped.
        /// </summary>
        private int? _predefinedTenantId = null;

		/// <summary>
		/// Exported for Cocoa key-value binding; the window's controls read the step flags, header,
		/// status and credentials from it.
		/// </summary>
		[Export("Model")]
		public CredentialsAuthenticationModel Model { get; set; }

        public bool IsUserSigned
        {
            get
            {
                return _userSessionManager.IsUserSigned();
            }
        }

        /// <summary>
        /// Remembered from ShowWindow so MoveToPreviousView can rebuild the same initial step.
        /// </summary>
        private bool _allowChangeTenant;
        /// <summary>
        /// True after the user picks the personal account type; every point that re-enables tenant
        /// editing uses its negation, so a personal account's tenancy name stays locked.
        /// </summary>
        private bool _isPersonalAccount;
        private string _tenancyName;

        public CredentialsAuthenticationViewModel(
            ILogger<CredentialsAuthenticationViewModel> logger,
            INoAuthRogerClient noAuthRogerClient,
            IUserSessionManager userSessionManager,
            IAuthenticationManager authenticationManager,
            IFennoNoAuthenticationProvider fennoNoAuthenticationProvider,
            ITwoFactorAuthenticationViewModel twoFactorAuthenticationViewModel,
            IEventManager eventManager,
            IStringLocalizer<Roger> localizer,
            IAgentTenantManager agentTenantManager,
            IDesktopClientAuthenticationProvider desktopClientAuthenticationProvider,
			IMapper mapper
            )
        {
            _logger = logger;
            _noAuthRogerClient = noAuthRogerClient;
            _userSessionManager = userSessionManager;
            _authenticationManager = authenticationManager;
            _fennoNoAuthenticationProvider = fennoNoAuthenticationProvider;
            _twoFactorAuthenticationViewModel = twoFactorAuthenticationViewModel;
            _eventManager = eventManager;
            _localizer = localizer;
            _agentTenantManager = agentTenantManager;
            _desktopClientAuthenticationProvider = desktopClientAuthenticationProvider;
            _mapper = mapper;
            // A failure raised by the provider replaces the status text with the provider's
            // message. AuthorizeDesktopClient relies on this to keep that message.
            _fennoNoAuthenticationProvider.AuthenticationFailed += FennoNoAuthenticationProvider_AuthenticationFailed;
            // An expired two-factor code ends the attempt by clearing progress and status.
            _twoFactorAuthenticationViewModel.CodeExpiredEvent += _twoFactorAuthenticationViewModel_CodeExpiredEvent;
            // The window starts on the account-type step until ShowWindow picks the step from
            // allowChangeTenant.
            Model = new CredentialsAuthenticationModel
            {
                IsAccountTypeStep = true,
                IsLoginStep = false,
                IsInProgress = false
            };
        }

        private void _twoFactorAuthenticationViewModel_CodeExpiredEvent(object sender, CodeExpiredEventArgs e)
        {
            Model.IsInProgress = false;
            Model.StatusMessage = string.Empty;
        }

        private void FennoNoAuthenticationProvider_AuthenticationFailed(object sender, FennoNo.RogerClient.Agent.Shared.Events.AuthenticationFailedEventArgs e)
		{
            Model.StatusMessage = e.Message;
        }

		/// <summary>
		/// Stores the tenant context for later steps and resets the Model; the parent must be a
		/// LoginCredentialsWindow or the cast throws.
		/// </summary>
		public void ShowWindow(NSObject parent, int? tenantId, string tenancyName, bool allowChangeTenant)
		{
            _allowChangeTenant = allowChangeTenant;
            _tenancyName = tenancyName;
            _predefinedTenantId = tenantId;
            SetInitialView(tenancyName, allowChangeTenant);
            _loginCredentialsWindow = (LoginCredentialsWindow)parent;

		}

		public void CloseWindow()
		{
			// Close is marshalled to the main thread because it is reached from the thread-pool
			// login path.
			NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
			{
                _loginCredentialsWindow?.Close();
			});
		}

        /// <summary>
        /// Without permission to change tenant the form goes straight to the credentials step with
        /// the given tenancy name; otherwise the user first chooses an account type. Username,
        /// status and the secure password are cleared either way.
        /// </summary>
        private void SetInitialView(string tenancyName, bool allowChangeTenant)
        {
            if (!allowChangeTenant)
            {
                Model.IsLoginStep = true;
                Model.IsAccountTypeStep = false;
                Model.HeaderText = "Enter your credentials";
            }
            else
            {
                Model.IsLoginStep = false;
                Model.IsAccountTypeStep = true;
                Model.HeaderText = "Choose account type";
            }
            Model.IsTenantPredefined = _predefinedTenantId != null;
            Model.CanEditTenantName = allowChangeTenant;
            Model.TenancyName = tenancyName;
            Model.StatusMessage = String.Empty;
            Model.Username = String.Empty;
            Model.IsInProgress = false;
            Model.Password?.Clear();
        }

        /// <summary>
        /// Compares the value's text with "personal", ignoring case: "Personal" selects a personal
        /// account whose tenancy name becomes "Personal" and cannot be edited, while any other
        /// value keeps the current name editable.
        /// </summary>
        private void SetChosenAccountType(object accountType)
        {
            _isPersonalAccount = String.Equals(accountType.ToString(), "personal", StringComparison.InvariantCultureIgnoreCase);
            Model.IsLoginStep = true;
            Model.IsAccountTypeStep = false;
            Model.HeaderText = "Enter your credentials";
            Model.CanEditTenantName = !_isPersonalAccount;
            Model.TenancyName = _isPersonalAccount ? "Personal" : Model.TenancyName;
        }

        /// <summary>
        /// Going back rebuilds the initial step from the values stored by ShowWindow, so the typed
        /// username and password are cleared.
        /// </summary>
        private void MoveToPreviousView()
        {
            SetInitialView(_tenancyName, _allowChangeTenant);
        }

        /// <summary>
        /// Copies the typed values into Model, then starts LoginInternalHandled on the thread pool
        /// without awaiting it, so the returned task completes before the login does; outcomes show
        /// up only through Model.
        /// </summary>
        public async Task Login(string tenancyName, string userName, string password)
        {
            _logger.LogInformation(LogEvents.Login, "User Sign in");
            Model.IsInProgress = true;
            Model.CanEditTenantName = false;
            Model.StatusMessage = LoggingInMessage;
            Model.TenancyName = tenancyName;
            Model.Username = userName;
			Model.Password = new NetworkCredential(string.Empty, password).SecurePassword; // convert string to secure string
			var loginTask = Task.Run(() => LoginInternalHandled());
        }

        /// <summary>
        /// Variant for when the bound Model already holds the tenancy name, username and password.
        /// </summary>
        public async Task Login()
		{
			_logger.LogInformation(LogEvents.Login, "User Sign in");
            Model.IsInProgress = true;
            Model.CanEditTenantName = false;
            Model.StatusMessage = LoggingInMessage;
            var loginTask = Task.Run(() => LoginInternalHandled());
        }

		/// <summary>
		/// Runs one whole attempt and catches every exception, so the detached task does not fault;
		/// the finally block clears progress and restores tenant editing even after the early
		/// returns.
		/// </summary>
		private async Task LoginInternalHandled()
        {
            try
            {
                // A predefined tenant id wins; otherwise the tenancy name is looked up, and a null
                // result means the lookup has already set a status message.
                int? tenantId = _predefinedTenantId ?? await GetTenantIdFromServerAsync(Model.TenancyName);

                if (!tenantId.HasValue)
                {
                    return;
				}

                // Wrapping the SecureString in a NetworkCredential gives back the plain-text
                // password the provider takes.
                var credentials = new NetworkCredential(Model.Username, Model.Password);
                var authorizationResult = await _fennoNoAuthenticationProvider.GetAuthorizationResult(tenantId, credentials.UserName, credentials.Password);

                // A missing result and Success false both count as wrong credentials and get the
                // localized unauthorized message.
                if ((authorizationResult?.Result == null) || !(authorizationResult?.Success ?? false))
                {
                    Model.StatusMessage = _localizer["User_Unauthorized_Message"].Value;
					_logger.LogWarning(LogEvents.Login, "Password or username incorrect [Message={Message}, Detail={Detail}]", authorizationResult?.Error?.Message, authorizationResult?.Error?.Details);
					return;
                }

                // When two-factor is required the tokens are not used yet: the two-factor window
                // opens and this attempt ends, with the code coming back through
                // SetVerificationCodeAndAuthorizeAsync.
                if (authorizationResult.Result.RequiresTwoFactorVerification)
                {
                    Process2FAAuthentication(authorizationResult, tenantId.Value);
					return;
                }

                await AuthorizeDesktopClient(tenantId.Value, authorizationResult);
            }
            catch (DesktopClientUserAuthPairException dex)
            {
                Model.StatusMessage = dex.Message;
                _logger.LogError(LogEvents.Login, dex, "Error during credentials authentication");
            }
            catch (Exception ex)
            {
                Model.StatusMessage = "Unable to login, check logs";
                _logger.LogError(LogEvents.Login, ex, "Error during credentials authentication");
            }
            finally
            {
                _logger.LogTrace(LogEvents.Login, "End of credentials authentication");
                Model.IsInProgress = false;
                Model.CanEditTenantName = !_isPersonalAccount;
			}
        }

        /// <summary>
        /// Passes this view model to the two-factor window so it can call back with the code; the
        /// tenant id and code expiry go along for that call.
        /// </summary>
        private void Process2FAAuthentication(RogerResponseBase<RogerAuthenticationTokensResponse> authorizationResult, int tenantId)
        {
            var auth = authorizationResult.Result;

            if (auth.RequiresTwoFactorVerification)
            {
                _twoFactorAuthenticationViewModel.ShowWindow(_loginCredentialsWindow, this, auth.UserId, auth.TwoFactorAuthProviders, tenantId, auth.ExpireInSeconds);
            }
        }

        /// <summary>
        /// Asks the server, without authentication, whether the tenancy name is available, and
        /// returns its tenant id only on Success with state Available; otherwise it sets the
        /// status, clears progress and returns null.
        /// </summary>
        private async Task<int?> GetTenantIdFromServerAsync(string tenancyName)
        {
            var result = await _noAuthRogerClient.Account_IsTenantAvailable(new IsTenantAvailableInput() { TenancyName = tenancyName });

            if (result == null)
            {
                _logger.LogError(LogEvents.Login, "Authentication failed. Unable to obtain tenant info");
                Model.IsInProgress = false;
                Model.StatusMessage = "Unable to obtain tenant info";
                Model.CanEditTenantName = !_isPersonalAccount;
                return null;
            }

            if (!result.Success || result.Result?.State != TenantAvailabilityState.Available)
            {
                // The server's error message is preferred; with none, a generic unavailability
                // message is shown.
                Model.StatusMessage = result.Error?.Message ?? "Tenant is not available";
                _logger.LogWarning(LogEvents.Login, "Authentication failed [Message={Message}, Detail={Detail}, TenantAvailabilityState={TenantAvailabilityState}]", result.Error?.Message, result.Error?.Details, result.Result?.State);
				Model.IsInProgress = false;
                Model.CanEditTenantName = !_isPersonalAccount;
                return null;
            }

            return result.Result?.TenantId;
		}

        /// <summary>
        /// Pairs the desktop client with the user's tokens, then opens a session, and closes the
        /// window only if both succeed.
        /// </summary>
        private async Task AuthorizeDesktopClient(int tenantId, RogerResponseBase<RogerAuthenticationTokensResponse> authorizationResult)
        {
            var success = authorizationResult?.Success ?? false;
            string errorMessage = "";

            if (success)
            {
                // The token response is mapped to the Token model that the desktop-client pairing
                // call expects.
                var model = _mapper.Map<Token>(authorizationResult.Result);
                success = await _desktopClientAuthenticationProvider.AuthenticateDesktopClientByRogerUserAsync(model, tenantId, _agentTenantManager.TenantIdentity);
            }

            if (success)
            {
                if (await _userSessionManager.LoginRequestAsync(AuthorizationProviderType.FennoNo, false, false, false, tenantId))
                {
                    _logger.LogTrace(LogEvents.Login, "Authentication was successful");
					CloseWindow();
				}
                else
                {
                    _logger.LogTrace(LogEvents.Login, "Login failed");
                    Model.StatusMessage = "Login failed";
                }
            }
            else
            {
                _logger.LogTrace(LogEvents.Login, "Login failed [LoginErrorMessage={LoginErrorMessage}]", errorMessage);
                // A more specific message already set, for example by the AuthenticationFailed
                // handler, is kept; only the generic placeholder becomes "Login failed".
                Model.StatusMessage = Model.StatusMessage == LoggingInMessage ? "Login failed" : Model.StatusMessage;
            }

            // Runs on success and failure alike: re-authenticates the agent's tenant identity and
            // publishes its profile and token, taken from the second item of the returned tuple.
            var activeTenantIdentity = (await _authenticationManager.TryAuthenticateTenant(_agentTenantManager.TenantIdentity)).Item2;
            await _eventManager.PublishAsync(new LinkTenantEventData(activeTenantIdentity.TenantProfile, activeTenantIdentity.Token));

            Model.IsInProgress = false;
            Model.CanEditTenantName = !_isPersonalAccount;
		}

        /// <summary>
        /// Second leg of two-factor login, called from the two-factor window. A blank code is
        /// treated as a cancelled verification; otherwise the stored credentials are sent again
        /// with the code and the result, failed or not, goes to AuthorizeDesktopClient.
        /// </summary>
        public async Task SetVerificationCodeAndAuthorizeAsync(string verificationCode, int tenantId)
        {
            if (string.IsNullOrWhiteSpace(verificationCode))
            {
                Model.StatusMessage = "You must use 2 factor authentication";
				_logger.LogWarning(LogEvents.Login, "Two factor authentication was cancelled by user");
                Model.IsInProgress = false;
                Model.CanEditTenantName = !_isPersonalAccount;
                return;
            }

            var credentials = new NetworkCredential(Model.Username, Model.Password);
            var authorizationResult = await _fennoNoAuthenticationProvider.GetAuthorizationResult(tenantId, credentials.UserName, credentials.Password, verificationCode);

            await AuthorizeDesktopClient(tenantId, authorizationResult);
		}

		#endregion CredentialsAuthenticationViewModel members 
	}
}
