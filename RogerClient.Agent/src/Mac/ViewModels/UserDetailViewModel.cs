/*
 * Builds the UserDetailModel that the Mac windows bind to and keeps it current: the constructor
 * fills user, tenant and provider data, then subscribes to session, tenant, provider and health
 * events that rewrite the same model. Sign-in, sign-out and the jobs page are started from here,
 * with sign-in and sign-out run in the background and their results returning through the session
 * events.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using AppKit;
using Foundation;
using FennoNo.RogerClient.Agent.Shared.Events;
using FennoNo.RogerClient.Agent.Shared.Operations.Roger;
using FennoNo.RogerClient.Agent.Shared.Services;
using FennoNo.RogerClient.Agent.Shared.Services.Sessions;
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.Configuration;
using FennoNo.RogerClient.Application.Shared.Helpers.Extensions;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.Server.Roger;
using FennoNo.RogerClient.Application.Shared.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RogerClient.Agent.Mac.Models;

namespace RogerClient.Agent.Mac.ViewModels
{
    /// <summary>
    /// The signed-in user, tenant, sign-in choices and status shown in the popover and the login
    /// window, kept in step with the session, tenant and provider events.
    /// </summary>
    public class UserDetailViewModel : BaseViewModel
    {
        /// <summary>
        /// Limit passed to Truncate for the displayed user and tenant names.
        /// </summary>
        private const int MaxDisplayedNameLength = 30;

        private readonly ILogger<UserDetailViewModel> _logger;
        private readonly IUserSessionManager _sessionManager;
        private readonly ICurrentTenantProvider _currentTenantProvider;
        private readonly IAuthenticationProvider _authenticationProvider;
        private readonly IRegionProvider _regionProvider;
        private readonly IOptionsSnapshot<GeneralOptions> _generalOptions;

        public UserDetailModel Model { get; set; }

        /// <summary>
        /// Read live from the session manager rather than stored, so bindings learn of changes only
        /// through the notifications UpdateUser raises.
        /// </summary>
        public bool IsUserSigned => _sessionManager.IsUserSigned();

        public UserDetailViewModel(
            ILogger<UserDetailViewModel> logger,
            IUserSessionManager sessionManager,
            IAgentTenantManager agentTenantManager,
            ICurrentTenantProvider currentTenantProvider,
            IRogerTenantProvider rogerTenantProvider,
            IAuthenticationProvider authenticationProvider,
            IHealthCheckService healthCheckService,
            IRegionProvider regionProvider,
            IOptionsSnapshot<GeneralOptions> generalOptions,
            IOptionsSnapshot<QrCodeOptions> qrCodeOptions)
        {
            _logger = logger;
            _sessionManager = sessionManager;
            _currentTenantProvider = currentTenantProvider;
            _authenticationProvider = authenticationProvider;
            _regionProvider = regionProvider;
            _generalOptions = generalOptions;

            // Model must exist before the Update calls below, which write into it. Credential
            // login always starts enabled, and QR login starts equal to the QR option.
            Model = new UserDetailModel
            {
                Version = DesktopClientVersion.Version,
                CanLoginViaCredentials = true,
                AllowQrAuthentication = qrCodeOptions.Value.AllowQrAuthentication,
                CanLoginViaQr = qrCodeOptions.Value.AllowQrAuthentication
            };
            UpdateUser(sessionManager.UserProfile);
            UpdateTenant();
            UpdateProviders();

            // Subscriptions follow the initial fill, so events arriving later overwrite the
            // snapshot taken above.
            sessionManager.UserLoggedIn += (_, e) => UpdateUser(e.UserProfile);
            sessionManager.UserLogouted += (_, _) => UpdateUser(null);
            sessionManager.UserLoginRequest += (_, e) =>
            {
                Model.IsInProgress = e.IsStarting;
                // A finished request reads IsUserSigned after the fact: IsStarting false with a
                // signed user gives the success text, otherwise the failure text.
                Model.StatusInfo = e.IsStarting ? OperationConstants.LoggingInStatusInfoDuringInProgress
                    : IsUserSigned ? OperationConstants.LoggingInStatusInfoAfterFinishedSuccessfully
                    : OperationConstants.LoggingInStatusInfoAfterFinishedFailed;
            };
            sessionManager.UserLogoutRequest += (_, e) =>
            {
                Model.IsInProgress = e.IsStarting;
                // A finished logout always gets the success text; there is no failed-logout case
                // here.
                Model.StatusInfo = e.IsStarting ? OperationConstants.LoggingOutStatusInfoDuringInProgress
                    : OperationConstants.LoggingOutStatusInfoAfterFinishedSuccessfully;
            };
            agentTenantManager.TenantIdentityChanged += (_, _) => UpdateTenant();
            rogerTenantProvider.ProvidersUpdated += (_, _) => UpdateProviders();
            // Only the Online flag of the new server info is kept.
            healthCheckService.ServerInfoChanged += (_, e) => Model.IsConnectedToService = e.ServerInfo.Online;
        }

        /// <summary>
        /// Signs in with the given provider for the current tenant, asking the user when needed.
        /// Runs in the background; the outcome arrives through the session events.
        /// </summary>
        public void LoginInternal(AuthorizationProviderType providerType)
        {
            Task.Run(async () =>
            {
                try
                {
                    // The tenant id is read when the task runs, not when LoginInternal is called.
                    await _sessionManager.LoginRequestAsync(providerType, true, false, _generalOptions.Value.UserSingleSignOn, _currentTenantProvider.GetTenantId());
                }
                catch (Exception ex)
                {
                    // The task is not awaited by anyone, so the exception is logged here and goes
                    // no further.
                    _logger.LogError(LogEvents.Login, ex, "Login failed | Provider={Provider}", providerType);
                }
            });
        }

        /// <summary>
        /// Signs out of the provider the user signed in with.
        /// </summary>
        public void Logout()
        {
            // Unknown is passed as the provider; exceptions from LogoutAsync are not caught here.
            Task.Run(() => _sessionManager.LogoutAsync(AuthorizationProviderType.Unknown));
        }

        /// <summary>
        /// Opens the user's job list on the region's web site.
        /// </summary>
        public void ShowMyJobsInBrowser()
        {
            var region = _regionProvider.GetRegionItem(_generalOptions.Value.RegionId);
            // Tenancy name and user name are URL-encoded; with no profile the user name part is
            // left empty.
            var url = $"{region.web}/app/my-jobs?abp_tenancy_name={HttpUtility.UrlEncode(_currentTenantProvider.TenancyName)}" +
                      $"&userName={HttpUtility.UrlEncode(_sessionManager.UserProfile?.UserName)}";
            NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl(url));
        }

        private void UpdateUser(UserProfile userProfile)
        {
            // Changing and changed are raised around the update so bindings of IsUserSigned reread
            // the session state.
            OnPropertyChanging(nameof(IsUserSigned));
            Model.UserName = userProfile?.UserName;
            // Name and Surname are joined with one space, so "Ann" and "Lee" give "Ann Lee"; a
            // null profile clears the names.
            Model.UserFullName = userProfile == null ? null : $"{userProfile.Name} {userProfile.Surname}";
            Model.UserNameTruncated = Model.UserFullName?.Truncate(MaxDisplayedNameLength);
            OnPropertyChanged(nameof(IsUserSigned));
        }

        private void UpdateTenant()
        {
            Model.TenantName = _currentTenantProvider.TenantName;
            // A null tenant name leaves the truncated name null as well.
            Model.TenantNameTruncated = Model.TenantName?.Truncate(MaxDisplayedNameLength);
        }

        private void UpdateProviders()
        {
            // Only Google and Microsoft availability are refreshed; credential and QR flags keep
            // their values from the constructor.
            Model.CanLoginViaGoogle = _authenticationProvider.IsAvailable(AuthorizationProviderType.Google);
            Model.CanLoginViaMicrosoft = _authenticationProvider.IsAvailable(AuthorizationProviderType.Microsoft);
        }
    }
}
