/*
 * Runs the QR-code login popover on top of a QrAuthenticationViewModel. Showing the window hooks
 * its close event and hands the controller, the tenant identity and the current tenant id to the
 * view model. While the window is open, changes to VerificationUri are copied into the link label.
 * Closing cancels any pending authentication, and the closed notification is raised only if the
 * user ended up logged in.
 */
using Foundation;
using AppKit;
using Microsoft.Extensions.Logging;
using RogerClient.Agent.Mac.ViewModels;
using FennoNo.RogerClient.Agent.Shared.Services;
using FennoNo.RogerClient.Application.Shared.Server.Roger;
using RogerClient.Agent.Control;
using RogerClient.Agent.Mac.Control;
using System;
using System.ComponentModel;

namespace RogerClient.Agent.Mac
{
	[Register("LoginQrCodeWindow")]
	public class LoginQrCodeWindow : NSPopoverWindowController<QrAuthenticationViewModel>
	{
		readonly ILogger _logger;

		private readonly IAgentTenantManager _agentTenantManager;
		private readonly ICurrentTenantProvider _currentTenantProvider;


		/// <summary>
		/// DI constructor; it sets Model here because AwakeFromNib and ShowWindow both dereference
		/// Model.Model, which the nib-only constructors below leave unset.
		/// </summary>
		public LoginQrCodeWindow(ILogger<LoginQrCodeWindow> logger, IAgentTenantManager agentTenantManager, ICurrentTenantProvider currentTenantProvider, QrAuthenticationViewModel qrAuthenticationViewModel) : base("LoginQrCodeWindow")
		{
			_logger = logger;
			_agentTenantManager = agentTenantManager;
			_currentTenantProvider = currentTenantProvider;

			Model = qrAuthenticationViewModel;
		}

		/// <summary>
		/// Unsubscribes first so the handler runs once per showing. Cancelling happens on every
		/// close, but OnWindowControllerClosed is skipped when the user closed the window without
		/// finishing login.
		/// </summary>
		void Window_WillClose(object sender, EventArgs e)
		{
			Window.WillClose -= Window_WillClose;
			Model.CancelPendingAuthentication();

			if (Model.Model.IsUserLoggedIn)
			{
				OnWindowControllerClosed();
			}
		}

		#region Constructors

		public LoginQrCodeWindow(NSCoder coder) : base(coder)
		{
		}

		// Called when created directly from a XIB file
		public LoginQrCodeWindow(string windowNibName) : base(windowNibName)
		{
		}

		protected LoginQrCodeWindow(ObjCRuntime.NativeHandle handle) : base(handle)
		{
		}

		protected LoginQrCodeWindow(NSObjectFlag t) : base(t)
		{
		}
		#endregion


		public override void AwakeFromNib()
		{
			base.AwakeFromNib();
			// Requires Model to be assigned before the nib loads, which only the DI constructor
			// guarantees.
			Model.Model.PropertyChanged += Model_PropertyChanged;
		}

		protected override void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.Model_PropertyChanged(sender, e);

			// Only a VerificationUri change touches the label, and only once the outlet is
			// connected, so early notifications are ignored.
			if (e.PropertyName == nameof(QrAuthenticationViewModel.Model.VerificationUri) && LinkLabel is not null)
			{
				LinkLabel.Href = Model.Model.VerificationUri;
			}
		}

		public override void ShowWindow(NSObject sender)
		{
			base.ShowWindow(sender);

			// Added on every show, after any earlier one is removed, and removed in
			// Window_WillClose, so repeated showings keep a single handler.
			Window.WillClose -= Window_WillClose;
			Window.WillClose += Window_WillClose;
			// The tenant id is read at show time, so each showing uses the tenant that is current
			// then.
			Model.ShowWindow(this, _agentTenantManager.TenantIdentity, _currentTenantProvider.GetTenantId());
		}

		[Outlet]
		HyperLinkTextField LinkLabel { get; set; }

		[Outlet]
		NSImageView QRCodeImage { get; set; }

		/// <summary>
		/// Disposes each connected outlet and nulls it, so a repeated call is harmless.
		/// </summary>
		void ReleaseDesignerOutlets()
		{
			if (QRCodeImage != null)
			{
				QRCodeImage.Dispose();
				QRCodeImage = null;
			}

			if (LinkLabel != null)
			{
				LinkLabel.Dispose();
				LinkLabel = null;
			}
		}
	}
}
