/*
 * Shows the login chooser window, whose nib bindings read exported properties taken from
 * UserDetailViewModel.Model and the current tenant provider. Change notifications from both the
 * view model and its model are relayed as Cocoa key-value will/did-change calls on the main
 * thread, so the bound controls refresh. The Google and Microsoft buttons start a login in the
 * view model, while the credentials and QR buttons bring their own injected windows forward. The
 * window closes itself when the session manager reports a signed-in user, and closing switches the
 * app to the Accessory activation policy.
 */
using AppKit;
using Foundation;

using RogerClient.Agent.Mac.Helpers;
using RogerClient.Agent.Mac.ViewModels;
using FennoNo.RogerClient.Agent.Shared.Events;
using FennoNo.RogerClient.Agent.Shared.Services.Sessions;
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.Server.Roger;

using Microsoft.Extensions.Logging;

using System;
using System.ComponentModel;
using System.Linq;

using Task = System.Threading.Tasks.Task;

namespace RogerClient.Agent.Mac
{
	[Register("LoginWindow")]
	public class LoginWindow : NSWindowController
	{
		private readonly ILogger _logger;
		private readonly LoginCredentialsWindow _loginCredentialsWindow;
		private readonly ICurrentTenantProvider _currentTenantProvider;

		private readonly UserDetailViewModel _userDetailViewModel;
		private readonly IUserSessionManager _sessionManager;
		private readonly LoginQrCodeWindow _loginQrCodeWindow;

		/// <summary>
		/// Export publishes each property to Cocoa bindings under its C# name; relayed
		/// notifications refresh a binding only when the model's PropertyName equals one of these
		/// names.
		/// </summary>
		[Export(nameof(IsBessieVisible))]
		public bool IsBessieVisible => _userDetailViewModel.Model.IsBessieVisible;

		[Export(nameof(IsInProgress))]
		public bool IsInProgress => _userDetailViewModel.Model.IsInProgress;

		[Export(nameof(CanLoginViaQr))]
		public bool CanLoginViaQr => _userDetailViewModel.Model.CanLoginViaQr;

		[Export(nameof(CanLoginViaCredentials))]
		public bool CanLoginViaCredentials => _userDetailViewModel.Model.CanLoginViaCredentials;

		[Export(nameof(CanLoginViaGoogle))]
		public bool CanLoginViaGoogle => _userDetailViewModel.Model.CanLoginViaGoogle;

		[Export(nameof(CanLoginViaMicrosoft))]
		public bool CanLoginViaMicrosoft => _userDetailViewModel.Model.CanLoginViaMicrosoft;

		[Export(nameof(TenantFieldIsVisisble))]
		public bool TenantFieldIsVisisble => !string.IsNullOrEmpty(TenantName);

		[Export(nameof(TenantName))]
		public string TenantName => _userDetailViewModel.Model.TenantName;

		/// <summary>
		/// Formats the provider's tenant id as text for the binding and reads it fresh on every
		/// access.
		/// </summary>
		[Export(nameof(TenantId))]
		public string TenantId => $"{_currentTenantProvider.GetTenantId()}";

		/// <summary>
		/// The child windows are injected once and reused, so every click brings the same instances
		/// forward.
		/// </summary>
		public LoginWindow(
			ILogger<LoginWindow> logger,
			LoginCredentialsWindow credentialsWindow,
			LoginQrCodeWindow loginQrCodeWindow,
			UserDetailViewModel userDetailViewModel,
			IUserSessionManager sessionManager,
			ICurrentTenantProvider currentTenantProvider
			) : base("LoginWindow")
		{
			_logger = logger;
			_loginCredentialsWindow = credentialsWindow;
			_currentTenantProvider = currentTenantProvider;
			_loginQrCodeWindow = loginQrCodeWindow;

			_userDetailViewModel = userDetailViewModel;
			_sessionManager = sessionManager;
		}

		/// <summary>
		/// The event may arrive on another thread, so the close is marshalled to the main thread,
		/// and it happens only if the session manager also confirms a signed-in user.
		/// </summary>
		private void SessionManager_UserLoggedIn(object sender, UserLoggedInEventArgs e)
		{
			if (_sessionManager.IsUserSigned())
				NSRunningApplication.CurrentApplication.InvokeOnMainThread(() => Window.Close());
		}

		#region Constructors

		public LoginWindow(NSWindow window) : base(window) { }

		// Called when created directly from a XIB file
		public LoginWindow(string windowNibName) : base(windowNibName) { }
		public LoginWindow(string windowNibName, NSObject owner) : base(windowNibName, owner) { }

		protected LoginWindow(ObjCRuntime.NativeHandle handle) : base(handle) { }
		protected LoginWindow(NSObjectFlag t) : base(t) { }

		#endregion


		public override void AwakeFromNib()
		{
			base.AwakeFromNib();

			// All subscriptions are made here and none are removed, so they live as long as this
			// controller.
			_sessionManager.UserLoggedIn += SessionManager_UserLoggedIn;

			// User Model
			_userDetailViewModel.Model.PropertyChanged += Model_PropertyChanged;
			_userDetailViewModel.Model.PropertyChanging += Model_PropertyChanging;

			// ViewModel
			_userDetailViewModel.PropertyChanged += Model_PropertyChanged;
			_userDetailViewModel.PropertyChanging += Model_PropertyChanging;

			// Accessory policy takes the app out of the Dock and app switcher once the login
			// window goes away.
			Window.WillClose += Window_WillClose;
		}

		void Window_WillClose(object sender, EventArgs e)
		{
			NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Accessory;
		}

		/// <summary>
		/// A null PropertyName means everything may change, so WillChangeValue is sent for every
		/// public property found by reflection, including non-exported ones. The call runs
		/// synchronously on the main thread, so each will-change precedes its matching did-change.
		/// </summary>
		void Model_PropertyChanging(object sender, PropertyChangingEventArgs e)
		{
			InvokeOnMainThread(() =>
			{
				if (e.PropertyName is null)
				{
					foreach (var item in GetType().GetProperties()) { WillChangeValue(item.Name); }
				}
				else
				{
					WillChangeValue(e.PropertyName);
				}
			});
		}

		/// <summary>
		/// Mirrors Model_PropertyChanging so every WillChangeValue key gets a matching
		/// DidChangeValue.
		/// </summary>
		private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			InvokeOnMainThread(() =>
			{
				if (e.PropertyName is null)
				{
					foreach (var item in GetType().GetProperties()) { DidChangeValue(item.Name); }
				}
				else
				{
					DidChangeValue(e.PropertyName);
				}
			});
		}

		[Outlet]
		NSButton FennoNoLoginButton { get; set; }

		[Action("GoogleLogin_Clicked:")]
		void GoogleLogin_Clicked(NSButton sender)
		{
			// Google and Microsoft logins run through the view model without opening another
			// window.
			_userDetailViewModel.LoginInternal(AuthorizationProviderType.Google);
		}

		[Action("MicrosoftLogin_Clicked:")]
		void MicrosoftLogin_Clicked(NSButton sender)
		{
			_userDetailViewModel.LoginInternal(AuthorizationProviderType.Microsoft);
		}

		[Action("FennoNoLogin_Clicked:")]
		void FennoNoLogin_Clicked(NSButton sender)
		{
			// Credential login happens in the separate injected credentials window.
			WindowHelper.BringWindowToFront(_loginCredentialsWindow, true, true);
		}

		[Action("QRLogin_Clicked:")]
		void QRLogin_Clicked(NSButton sender)
		{
			WindowHelper.BringWindowToFront(_loginQrCodeWindow, true, true);
		}

		/// <summary>
		/// Disposes the button outlet and clears it, so a second call does nothing.
		/// </summary>
		void ReleaseDesignerOutlets()
		{
			if (FennoNoLoginButton != null)
			{
				FennoNoLoginButton.Dispose();
				FennoNoLoginButton = null;
			}
		}
	}
}
