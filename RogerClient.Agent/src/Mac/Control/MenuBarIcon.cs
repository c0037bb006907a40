/*
 * Puts a square, template-tinted brand image in the macOS status bar and opens or closes a
 * transient popover with the user info controller on each click. Construction only loads the image
 * and listens for login and logout to keep UserProfile current. Init must be called afterwards to
 * create the status item and subscribe to event-manager events. Each of those events becomes a
 * notification, a logout or a login window. The static CurrentMenuBarIcon is how popover
 * controllers reach this instance to remove the popover.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Shared;
using FennoNo.RogerClient.Agent.Shared.Events;
using FennoNo.RogerClient.Agent.Shared.Localization;
using FennoNo.RogerClient.Agent.Shared.Services.Notifications;
using FennoNo.RogerClient.Agent.Shared.Services.Sessions;
using System;

namespace RogerClient.Agent.Mac.Control
{
    public class MenuBarIcon : NSObject
    {
        private readonly AppSettings _appSettings;
        private readonly UserInfoViewController _userInfoViewController;
        private readonly INotificationManager _agentNotificationManager;
        private readonly ILogger<MenuBarIcon> _logger;
        private readonly IEventManager _eventManager;
        private NSStatusItem statusBarIcon;
        /// <summary>
        /// Transient makes AppKit close the popover by itself when the user interacts outside it,
        /// so Shown can turn false without HidePopover being called.
        /// </summary>
        private readonly NSPopover statusBarPopover = new NSPopover()
        {
            Behavior = NSPopoverBehavior.Transient
        };

        private NSViewController currentPopoverView;
        private readonly IStringLocalizer<Roger> _localizer;
        private readonly IUserSessionManager _sessionManager;

        /// <summary>
        /// Resource name built from the brand setting: a Brand of B resolves to "B.png".
        /// </summary>
        private string IconNormal => _appSettings.Brand + ".png";
        private readonly NSImage _icon;

        public static MenuBarIcon CurrentMenuBarIcon { get; set; }

        public bool IsUserSigned => _sessionManager.IsUserSigned();

        public UserProfile UserProfile { get; private set; }

        public MenuBarIcon(
            ILogger<MenuBarIcon> logger,
            AppSettings appSettings,
            UserInfoViewController userInfoViewController,
            INotificationManager agentNotificationManager,
            IEventManager eventManager,
            IUserSessionManager sessionManager,
            IStringLocalizer<Roger> localizer)
        {
            _logger = logger;
            _appSettings = appSettings;
            _sessionManager = sessionManager;
            _userInfoViewController = userInfoViewController;

            // Copying keeps the size and Template changes made in GenerateMenuBarIcon off the
            // shared instance ImageNamed returns; if no image of that name exists, ImageNamed
            // gives null and the Copy call throws.
            _icon = (NSImage)NSImage.ImageNamed(IconNormal).Copy();

            this._sessionManager.UserLoggedIn += OnUserLoggedIn;
            this._sessionManager.UserLogouted += OnUserLoggedOut;

            _eventManager = eventManager;
            _localizer = localizer;
            _agentNotificationManager = agentNotificationManager;
        }

        private void OnUserLoggedIn(object sender, UserLoggedInEventArgs e)
        {
            UserProfile = e.UserProfile;
        }

        private void OnUserLoggedOut(object sender, UserLogoutedEventArgs e)
        {
            UserProfile = e.UserProfile;
        }

        public void Init()
        {
            GenerateMenuBarIcon();

            // The localized format receives the error text as {0} and a line break as {1}. After
            // notifying, a signed-in user is logged out from the FennoNo provider; LogoutAsync is
            // not awaited, so the handler returns before logout finishes.
            _eventManager.Subscribe<RegionProviderNotFoundEventData>(e =>
            {
                string message = string.Format(_localizer["RegionDiscovery_NotFound_Message"].Value, e.ErrorMessage, Environment.NewLine);

                _agentNotificationManager.SendNotification(message);

                if (_sessionManager.IsUserSigned())
                {
                    _sessionManager.LogoutAsync(FennoNo.RogerClient.Application.Shared.Authorization.AuthorizationProviderType.FennoNo);
                }
            });

            _eventManager.Subscribe<JobReceivedEventData>(e =>
            {
                this._agentNotificationManager.SendNotification("Job received" + Environment.NewLine + "Job Name: " + e.Job.Name);
            });

            _eventManager.Subscribe<LpmJobReceivedEventData>(e =>
            {
                // Concatenating null yields empty text, so a signed-in user with no profile yet
                // shows as a single space; Name "N" and Surname "S" give "LPM Job received (N S)".
                string user = this.IsUserSigned ? UserProfile?.Name + " " + UserProfile?.Surname : "login first to start printing";
                this._agentNotificationManager.SendNotification("LPM Job received (" + user + ")");
            });

            _eventManager.Subscribe<ReleasingJobToPrinterEvent>(e =>
            {
                string message = string.Format(_localizer["Job_ReleasingToPrinter_ToastMessage"].Value, e.JobId, e.PrinterName);
                _agentNotificationManager.SendNotification(message);
            });

            _eventManager.Subscribe<UserLoginRequiredEventArgs>(e =>
            {
                // The login window is opened through InvokeOnMainThread because AppKit UI calls
                // belong on the main thread, and the thread running this handler is chosen by the
                // event manager.
                NSRunningApplication.CurrentApplication.InvokeOnMainThread(() => { _userInfoViewController.ShowLoginWindow(); });
            });
        }

        private void GenerateMenuBarIcon()
        {
            // Square length sizes the item to the status bar height, Activated drives the toggle,
            // and Template = true lets macOS recolor the 15-point image for light and dark menu
            // bars.
            statusBarIcon = NSStatusBar.SystemStatusBar.CreateStatusItem(NSStatusItemLength.Square);
            statusBarIcon.Button.Activated += StatusBarIconClicked;
            statusBarIcon.Button.Image = _icon;
            statusBarIcon.Button.Image.Size = new CGSize(15, 15);
            statusBarIcon.Button.Image.Template = true;
        }

        public void HidePopover()
        {
            this.statusBarPopover.Close();
        }

        private void OnIconClicked()
        {
            _logger.LogTrace(LogEvents.Wpf, "Tray icon executed");
            statusBarIcon.Button.PerformClick(this);
        }

        private void StatusBarIconClicked(object sender, EventArgs e)
        {
            // Toggles on the popover's own Shown flag, so a popover closed by its transient
            // behavior opens again on the next click.
            if (!statusBarPopover.Shown)
            {
                ShowPopover();
            }
            else
            {
                HidePopover();
            }
        }

        public void ShowPopover()
        {
            // The previous controller is told it is disappearing before the popover is
            // redisplayed, even when it is the same user info controller that comes back.
            NSViewController oldView = this.currentPopoverView;
            this.currentPopoverView = this._userInfoViewController;
            oldView?.ViewWillDisappear();
            DisplayPopover(this.currentPopoverView);
        }

        public void DisplayPopover(NSViewController view)
        {
            // Layout runs first so that Frame.Size, copied into ContentSize, reflects the laid-out
            // view; the popover then opens anchored to the status button's bounds on its MinYEdge.
            view.View.LayoutSubtreeIfNeeded();
            statusBarPopover.ContentViewController = view;
            statusBarPopover.ContentSize = view.View.Frame.Size;
            statusBarPopover.Show(statusBarIcon.Button.Bounds, statusBarIcon.Button, NSRectEdge.MinYEdge);
        }

        /// <summary>
        /// Tells the current controller it disappears after hiding it; the controller is kept for the
        /// next ShowPopover, which then starts with no previous view and calls no ViewWillDisappear.
        /// </summary>
        public void RemovePopover()
        {
            HidePopover();
            currentPopoverView?.ViewWillDisappear();
            this.currentPopoverView = null;
        }

        private enum ImageStates
        {
            Connected,
            Disconnected,
            Flash
        }
    }
}
