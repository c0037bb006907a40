/*
 * Controls the user status popover, binding user name, tenant name, status text, signed-in state
 * and unlink permission from UserDetailViewModel through exported properties. Change notifications
 * from the view model and its model are relayed as key-value will/did-change calls on the main
 * thread. Buttons open the shared login window, log out or show the user's jobs in a browser. Menu
 * items show the About panel, zip the user logs to a chosen file, open the newest agent or service
 * log, open online help, or quit. When the injected tenant provider is a CustomTenantProvider, its
 * change events recompute whether tenant unlinking is allowed.
 */
using AppKit;
using Foundation;
using RogerClient.Agent.Control;
using RogerClient.Agent.Mac.ViewModels;
using System;
using System.ComponentModel;
using Task = System.Threading.Tasks.Task;
using System.IO;
using System.Linq;
using FennoNo.RogerClient.Application.Shared.Logging;
using Microsoft.Extensions.Logging;
using System.Reflection;
using FennoNo.RogerClient.Application.Shared.Configuration;
using Microsoft.Extensions.Options;
using FennoNo.RogerClient.Application.Shared.Services;
using RogerClient.Agent.Mac.Helpers;
using RogerClient.Agent.Mac.Control;
using FennoNo.RogerClient.Application.Shared.Settings;
using FennoNo.RogerClient.Agent.Shared.Services;
using System.Globalization;
using FennoNo.RogerClient.Agent.Shared.Events;
using System.Diagnostics;
using FennoNo.RogerClient.Application.Shared.Server.Roger;

namespace RogerClient.Agent.Mac
{
	[Register("UserInfoViewController")]
	public class UserInfoViewController : NSPopoverViewController<UserDetailViewModel>
	{
		/// <summary>
		/// The same injected LoginWindow instance is brought forward on every login click.
		/// </summary>
		private LoginWindow _userLoginWindow;

		private readonly LogsExporter _logsExporter;
		private readonly ILogger _logger;
		private readonly IOptionsSnapshot<StorageOptions> _storageOptions;
		private readonly IApplicationInfo _applicationInfo;
		private readonly IAgentTenantManager _agentTenantManager;
		/// <summary>
		/// Assigned only when the injected provider is a CustomTenantProvider; otherwise it stays
		/// null.
		/// </summary>
		private readonly CustomTenantProvider _currentTenantProvider;
		private readonly IOptionsSnapshot<GeneralOptions> _generalOptions;
		private readonly IOptionsSnapshot<RogerInstallationOptions> _rogerOptions;

		[Export(nameof(IsUserSigned))]
		public bool IsUserSigned => Model.IsUserSigned;

		[Export(nameof(TenantName))]
		public string TenantName => Model.Model.TenantName;

		[Export(nameof(UserName))]
		public string UserName => Model.Model.UserName;

		[Export(nameof(StatusInfo))]
		public string StatusInfo => Model.Model.StatusInfo;

		[Export(nameof(AllowUnlinkTenant))]
		public bool AllowUnlinkTenant => Model.Model.AllowUnlinkTenant;

		public UserInfoViewController(
			ILogger<UserInfoViewController> logger,
			IOptionsSnapshot<StorageOptions> storageOptions,
			IOptionsSnapshot<GeneralOptions> generalOptions,
			IOptionsSnapshot<RogerInstallationOptions> rogerOptions,
			LoginWindow userLoginWindow,
			UserDetailViewModel userDetailViewModel,
			LogsExporter logsExporter,
			IAgentTenantManager agentTenantManager,
			IApplicationInfo applicationInfo,
			ICurrentTenantProvider currentTenantProvider
		) : base("UserInfoViewController", null)
		{
			_logger = logger;
			_userLoginWindow = userLoginWindow;
			_storageOptions = storageOptions;
			_generalOptions = generalOptions;
			_rogerOptions = rogerOptions;

			Model = userDetailViewModel;
			_logsExporter = logsExporter;
			_applicationInfo = applicationInfo;
			_agentTenantManager = agentTenantManager;

			// Subscribes only for that concrete type, since TenantProviderChanged is declared on
			// it.
			if (currentTenantProvider is CustomTenantProvider customTenantProvider)
			{
				_currentTenantProvider = customTenantProvider;
				_currentTenantProvider.TenantProviderChanged += _currentTenantProvider_TenantProviderChanged;
			}
		}

		private void _currentTenantProvider_TenantProviderChanged(object sender, TenantProvidersChangedEventArgs e)
		{
			// Recomputed on every tenant provider change and stored on the model, which the
			// AllowUnlinkTenant binding reads.
			Model.Model.AllowUnlinkTenant = GetCanUnlinkTenant();
		}

		public UserInfoViewController() : base("UserInfoViewController", null)
		{
		}

		protected UserInfoViewController(ObjCRuntime.NativeHandle handle) : base(handle)
		{
		}

		public override void ViewDidLoad()
		{
			base.ViewDidLoad();

			// Gives the view a Core Animation layer backing.
			View.WantsLayer = true;
		}

		public void ShowLoginWindow()
		{
			WindowHelper.BringWindowToFront(_userLoginWindow, true, false);
		}

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();

			Model.Model.PropertyChanged += Model_PropertyChanged;
			Model.Model.PropertyChanging += Model_PropertyChanging;

			Model.PropertyChanged += Model_PropertyChanged;
			Model.PropertyChanging += Model_PropertyChanging;
		}

		bool GetCanUnlinkTenant()
		{
			// All three conditions must hold: the option allows unlinking, the tenancy name is not
			// preconfigured, and a tenant id exists and is above zero. For example, id 0 gives
			// false. Evaluation stops at the first false condition.
			return _generalOptions.Value.GetAllowShowTenantUnlink()
				&& !_rogerOptions.Value.IsTenancyNamePreconfigured()
				&& _currentTenantProvider.GetTenantId() is { } id && id > 0;
		}

		/// <summary>
		/// A null name sends WillChangeValue for every public property found by reflection;
		/// otherwise only the named key is sent, on the main thread.
		/// </summary>
		private void Model_PropertyChanging(object sender, PropertyChangingEventArgs e)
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
		/// Pairs each relayed WillChangeValue with its DidChangeValue, also on the main thread.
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

		public override void ViewWillAppear()
		{
			base.ViewWillAppear();

			// Hopping to the thread pool and back defers the bring-to-front until the main thread
			// finishes the current appearance work. Window is null-checked because the view may
			// not be in a window yet.
			Task.Run(() =>
			{
				InvokeOnMainThread(() =>
				{
					View.Window?.MakeKeyAndOrderFront(this);
				});
			});
		}

		[Outlet]
		NSButton LoginButton { get; set; }

		[Action("AboutMenuItem_Clicked:")]
		void AboutMenuItem_Clicked(NSMenuItem sender)
		{
			NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
			{
				// A missing or empty RevisionName yields an empty Version entry, since
				// Convert.ToString turns null into "".
				object applicationRevisionInfo = NSBundle.MainBundle.InfoDictionary["RevisionName"];

				var options = new NSMutableDictionary
				{
					{ new NSString("ApplicationVersion"), new NSString($"Version {DesktopClientVersion.Version}") },
				};

				if (string.IsNullOrEmpty(Convert.ToString(applicationRevisionInfo)))
					options.Add(new NSString("Version"), new NSString(""));
				else
					options.Add(new NSString("Version"), new NSString(Convert.ToString(applicationRevisionInfo) ?? ""));

				NSApplication.SharedApplication.OrderFrontStandardAboutPanelWithOptions(options);
				// Activation brings the About panel in front of other apps' windows.
				NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
			});
		}

		[Action("CollectLogsMenuItem_Clicked:")]
		void CollectLogsMenuItem_Clicked(NSMenuItem sender)
		{
			Task.Run(() => NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
			{
				// The suggested name carries the local time as year-month-day_hour-minute-second,
				// so repeated exports do not collide.
				var savePanel = new NSSavePanel
				{
					CanCreateDirectories = true,
					NameFieldStringValue = $"FennoNo Roger Client_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.zip"
				};

				savePanel.Begin(result =>
				{
					// A result of 1 means the user confirmed the panel; cancelling returns without
					// exporting.
					if (result != 1)
						return;

					// Zips the user application log folder to the chosen path inside the
					// completion handler.
					_logsExporter.ZipTo(savePanel.Url.Path, _storageOptions.Value.UserApplicationLogFolder);
				});

				savePanel.MakeKeyAndOrderFront(NSRunningApplication.CurrentApplication);
				NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
			}));
		}

		[Action("HelpMenuItem_Clicked:")]
		void HelpMenuItem_Clicked(NSMenuItem sender)
		{
			try
			{
				// Only the assembly's major and minor numbers are passed, so builds sharing them
				// open the same help.
				string version = $"{DesktopClientVersion.AssemblyVersion.Major}.{DesktopClientVersion.AssemblyVersion.Minor}";
				OnlineHelpExtension.ShowOnlineHelp("mrc.mac.help", CultureInfo.CurrentCulture.Name, version);
			}
			catch (Exception exception)
			{
				// Failures are logged and swallowed, so the menu action never throws.
				_logger.LogError("Error while opening the browser. | Error={Message}", exception.Message);
			}
		}

		[Action("LoginButtonClicked:")]
		void LoginButtonClicked(NSButton sender)
		{
			ShowLoginWindow();
		}

		[Action("LogoutButton_Clicked:")]
		void LogoutButton_Clicked(NSButton sender)
		{
			Model.Logout();
		}

		[Action("MyJobsButtonClicked:")]
		void MyJobsButtonClicked(NSButton sender)
		{
			Model.ShowMyJobsInBrowser();
		}

		[Action("OpenAgentLogMenuItem_Clicked:")]
		void OpenAgentLogMenuItem_Clicked(NSMenuItem sender)
		{
			// Picks the most recently written file in the user log folder, whatever its name.
			var lastWrittenInfo = new DirectoryInfo(Path.Combine(_storageOptions.Value.UserApplicationLogFolder)).GetFiles().OrderByDescending(x => x.LastWriteTime).First();

			NSWorkspace.SharedWorkspace.OpenFile(lastWrittenInfo.FullName);
		}

		[Action("OpenDaemonLogMenuItem_Clicked:")]
		void OpenDaemonLogMenuItem_Clicked(NSMenuItem sender)
		{
			try
			{
				// Considers only files whose names contain "service" in the data log folder, and
				// opens the newest.
				var lastWrittenInfo = new DirectoryInfo(Path.Combine(_storageOptions.Value.DataApplicationLogFolder)).GetFiles("*service*").OrderByDescending(x => x.LastWriteTime).First();

				NSWorkspace.SharedWorkspace.OpenFile(lastWrittenInfo.FullName);
			}
			catch (Exception exception)
			{
				// No service log yet, or no log folder.
				_logger.LogError("Error while opening the service log. | Error={Message}", exception.Message);
			}
		}

		[Action("QuitMenuItem_Clicked:")]
		void QuitMenuItem_Clicked(NSMenuItem sender)
		{
			// If the app does not report termination, the process is killed.
			if (!NSRunningApplication.CurrentApplication.Terminate())
				Process.GetCurrentProcess().Kill();
		}

		void ReleaseDesignerOutlets()
		{
			if (LoginButton != null)
			{
				LoginButton.Dispose();
				LoginButton = null;
			}
		}

		void LogRemoveTenantFailed(Exception ex)
		{
			_logger.LogError(LogEvents.Login, ex, "Removing tenant does not finished successfuly");
		}
	}
}
