/*
 * Popover window where the user signs in with tenant, username and password through
 * CredentialsAuthenticationViewModel. ShowWindow decides whether the tenant can be edited, using
 * installation options first and then the tenant stored by the tenant manager. It then focuses the
 * first field, sets the forgot-password link and passes the tenant data to the model. Enter in the
 * tenant and username fields moves focus forward, while Enter in the password field or the login
 * button starts the login. Closing clears all three fields and reports the close only if the user
 * is signed in.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;

using AppKit;
using Foundation;
using Microsoft.Extensions.Options;
using ObjCRuntime;
using FennoNo.RogerClient.Agent.Shared.Services;
using FennoNo.RogerClient.Application.Shared.Configuration;
using FennoNo.RogerClient.Application.Shared.Server.Roger;
using RogerClient.Agent.Control;
using RogerClient.Agent.Mac.Control;
using RogerClient.Agent.Mac.Providers;
using RogerClient.Agent.Mac.ViewModels;

namespace RogerClient.Agent.Mac
{
    [Register("LoginCredentialsWindow")]
    public class LoginCredentialsWindow : NSPopoverWindowController<CredentialsAuthenticationViewModel>
    {
        #region Models

        /// <summary>
        /// Both values are read from the inner Model.Model object, whose change events are
        /// subscribed in AwakeFromNib.
        /// </summary>
        [Export(nameof(StatusMessage))] public string StatusMessage => Model.Model.StatusMessage;
        [Export(nameof(IsInProgress))] public bool IsInProgress => Model.Model.IsInProgress;
        /// <summary>
        /// KVO notifications for this key are sent by hand in ShowWindow, around the change of
        /// _allowChangeTenant.
        /// </summary>
        [Export(nameof(TenantFieldIsVisible))] public bool TenantFieldIsVisible => _allowChangeTenant;
        /// <summary>
        /// Derived from StatusMessage: an empty or null message hides the label, and any text shows
        /// it.
        /// </summary>
        [Export(nameof(StatusMessageLabelIsVisible))] public bool StatusMessageLabelIsVisible => !string.IsNullOrEmpty(StatusMessage);

        #endregion

        private int? _predefinedTenantId;
        private readonly IDialogBoxProvider _dialogBoxProvider;
        /// <summary>
        /// Starts true, so the tenant field counts as visible until ShowWindow decides otherwise.
        /// </summary>
        private bool _allowChangeTenant = true;
        private readonly IAgentTenantManager _agentTenantManager;
        private readonly ICurrentTenantProvider _currentTenantProvider;
        private readonly IOptionsSnapshot<RogerInstallationOptions> _rogerOptions;
        private readonly IOptionsSnapshot<GeneralOptions> _generalOptions;
        private readonly IRegionProvider _regionProvider;

        #region Constructors

        public LoginCredentialsWindow(CredentialsAuthenticationViewModel credentialsAuth, IDialogBoxProvider dialogBoxProvider, IOptionsSnapshot<RogerInstallationOptions> rogerOptions, IAgentTenantManager agentTenantManager, ICurrentTenantProvider currentTenantProvider, IOptionsSnapshot<GeneralOptions> generalOptions, IRegionProvider regionProvider) : base("LoginCredentialsWindow")
        {
            Model = credentialsAuth;
            _dialogBoxProvider = dialogBoxProvider;
            _rogerOptions = rogerOptions;
            _agentTenantManager = agentTenantManager;
            _currentTenantProvider = currentTenantProvider;
            _generalOptions = generalOptions;
            _regionProvider = regionProvider;
        }

        // Called when created directly from a XIB file
        public LoginCredentialsWindow(NSCoder coder) : base(coder)
        {
        }

        public LoginCredentialsWindow(string windowNibName) : base(windowNibName)
        {
        }

        // Called when created from unmanaged code
        protected LoginCredentialsWindow(NativeHandle handle) : base(handle)
        {
        }

        protected LoginCredentialsWindow(NSObjectFlag t) : base(t)
        {
        }

        #endregion
        
        private async Task LoginUserWithCredentialsAsync()
        {
            // Passes the raw text of the three fields to the model.
            await Model.Login(TenantTextField.StringValue, UsernameTextField.StringValue, PasswordTextField.StringValue);
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            // Subscribes to both the outer and the inner model, so a change on either announces
            // the status label's visibility.
            Model.Model.PropertyChanged += Model_PropertyChanged;
            Model.Model.PropertyChanging += Model_PropertyChanging;
            Model.PropertyChanged += Model_PropertyChanged;
            Model.PropertyChanging += Model_PropertyChanging;

        }

        /// <summary>
        /// Whatever property is changing, a will-change for StatusMessageLabelIsVisible is sent;
        /// InvokeOnMainThread waits, so it comes before the matching did-change from
        /// Model_PropertyChanged.
        /// </summary>
        protected override void Model_PropertyChanging(object sender, PropertyChangingEventArgs e)
        {
            base.Model_PropertyChanging(sender, e);
            InvokeOnMainThread(() =>
            {
                WillChangeValue(nameof(StatusMessageLabelIsVisible));
            });
        }

        protected override void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.Model_PropertyChanged(sender, e);
            InvokeOnMainThread(() =>
            {
                DidChangeValue(nameof(StatusMessageLabelIsVisible));
            });
        }

        public override void ShowWindow(NSObject sender)
        {
            // Called first so Window and the outlets exist before they are used below.
            base.ShowWindow(sender);

            // Window_WillClose detaches itself, and a show while open replaces the handler, so
            // each show attaches it once.
            Window.WillClose -= Window_WillClose;
            Window.WillClose += Window_WillClose;

            // Will and did bracket both branches because either one can change _allowChangeTenant.
            WillChangeValue(nameof(TenantFieldIsVisible));
            int? predefinedTenantId;
            string predefinedTenantName;

            // A tenant set in options wins: the field is locked, the id comes from options, and
            // the name comes from options or else from the current tenant provider.
            if (_rogerOptions.Value.IsTenantIdConfigured())
            {
                _allowChangeTenant = false;
                predefinedTenantId = _rogerOptions.Value.TenantId;
                predefinedTenantName = _rogerOptions.Value?.TenancyName ?? _currentTenantProvider.TenancyName;
            }
            else
            {
                // Otherwise the stored identity is used. With no identity the id is null, the name
                // is empty and the field stays editable; with a stored tenant id, e.g. 5, the
                // field is hidden.
                predefinedTenantId = _agentTenantManager.TenantIdentity?.Token.GetTenantId();
                predefinedTenantName = _agentTenantManager.TenantIdentity?.TenantProfile?.TenancyName ?? string.Empty;
                _allowChangeTenant = !predefinedTenantId.HasValue;
            }

            DidChangeValue(nameof(TenantFieldIsVisible));

            // Focus goes to the first visible field.
            if (TenantFieldIsVisible)
            {
                Window.MakeFirstResponder(TenantTextField);
            }
            else
            {
                Window.MakeFirstResponder(UsernameTextField);
            }

            // The link joins the configured region's web address with the tenancy name as a query
            // value, e.g. name "acme" gives .../account/forgot-password?abp_tenancy_name=acme.
            var region = _regionProvider.GetRegionItem(_generalOptions.Value.RegionId);
            HRefForgotPassword.Href = $"{region.web}/account/forgot-password?abp_tenancy_name={predefinedTenantName}";
            // The model receives the window and tenant data last, after focus and link are set.
            Model.ShowWindow(this, predefinedTenantId, predefinedTenantName, _allowChangeTenant);
        }
        
        private void Window_WillClose(object sender, EventArgs e)
        {
            // The container keeps one instance of this window, so clearing the fields here stops
            // old values from showing on the next open.
            TenantTextField.StringValue = string.Empty;
            UsernameTextField.StringValue = string.Empty;
            PasswordTextField.StringValue = string.Empty;
            Window.WillClose -= Window_WillClose;
            // A close without sign-in, such as Cancel, does not call OnWindowControllerClosed.
            if (Model.IsUserSigned)
                OnWindowControllerClosed();
        }
        
        #region UI Action

        [Outlet]
        private HyperLinkTextField HRefForgotPassword { get; set; }
        [Outlet]
        private NSSecureTextField PasswordTextField { get; set; }

        [Outlet]
        private NSTextField TenantTextField { get; set; }

        [Outlet]
        private NSTextField UsernameTextField { get; set; }

        [Action("CancelButton_Clicked:")]
        private void CancelButton_Clicked(NSButton sender)
        {
            Close();
        }

        /// <summary>
        /// The selector string must match the nib connection exactly as spelled.
        /// </summary>
        [Action("LoginButton_Cliecked:")]
        private void LoginButton_Cliecked(NSButton sender)
        {
            // Not awaited, so the click handler returns while the login is still running.
            LoginUserWithCredentialsAsync();
        }

        [Action("PasswordTextField_Action:")]
        private void PasswordTextField_Action(NSSecureTextField sender)
        {
           LoginUserWithCredentialsAsync();
        }

        [Action("TenantTextField_Action:")]
        private void TenantTextField_Action(NSTextField sender)
        {
            // Enter in the tenant field moves to username, and UsernameTextField_Action moves on
            // to password.
            Window.MakeFirstResponder(UsernameTextField);
        }

        [Action("UsernameTextField_Action:")]
        private void UsernameTextField_Action(NSTextField sender)
        {
            Window.MakeFirstResponder(PasswordTextField);
        }
        #endregion

        /// <summary>
        /// Disposes each connected outlet and clears its reference.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (HRefForgotPassword != null)
            {
                HRefForgotPassword.Dispose();
                HRefForgotPassword = null;
            }

            if (PasswordTextField != null)
            {
                PasswordTextField.Dispose();
                PasswordTextField = null;
            }

            if (TenantTextField != null)
            {
                TenantTextField.Dispose();
                TenantTextField = null;
            }

            if (UsernameTextField != null)
            {
                UsernameTextField.Dispose();
                UsernameTextField = null;
            }
        }
    }
}
