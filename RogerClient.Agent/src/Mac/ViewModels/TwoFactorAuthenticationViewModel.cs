/*
 * Runs a two-factor dialog in two steps. The user picks a provider and Submit asks it to send a
 * code; on success the model switches to waiting and a one-second countdown starts. A second
 * Submit closes the window and passes the entered code to the credentials view model. When the
 * countdown runs out, the model shows an expiry message, CodeExpiredEvent is raised and the window
 * closes. Model changes made from the timer go through InvokeOnMainThread, and the window is
 * created on demand and recreated after each close.
 */
using AppKit;
using Foundation;
using Microsoft.Extensions.Logging;
using RogerClient.Agent.Mac.Helpers;
using RogerClient.Agent.Mac.Models;
using RogerClient.Agent.Services;
using FennoNo.RogerClient.Agent.Shared.Authorization.FennoNo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace RogerClient.Agent.Mac.ViewModels
{
    [Register("TwoFactorAuthenticationViewModel")]
    public class TwoFactorAuthenticationViewModel : BaseViewModel, ITwoFactorAuthenticationViewModel
    {
        /// <summary>
        /// Seconds used when ShowWindow gets a timeout of zero or less.
        /// </summary>
        private const int CountDownDefault = 120;
        /// <summary>
        /// Seconds left; ShowWindow sets it and each timer tick lowers it by one.
        /// </summary>
        private int _countDown;
        private readonly System.Timers.Timer _timerCountDown;
        private TwoFactorAuthenticationWindow? _window;

        private TwoFactorAuthenticationModel _model;

        /// <summary>
        /// Raised from the timer's pool thread, not the main thread, two seconds after the expiry
        /// message.
        /// </summary>
        public event EventHandler<CodeExpiredEventArgs> CodeExpiredEvent;

        public TwoFactorAuthenticationModel Model
        {
            get => _model;
            set => _model = value;
        }

        private readonly ILogger<TwoFactorAuthenticationViewModel> _logger;
        private readonly IFennoNoAuthenticationProvider _fennoNoAuthenticationProvider;
        private long _userId;
        private IList<string> _providers;
        private int _tenantId;
        private ICredentialsAuthenticationViewModel _credentialsAuthenticationViewModel;

        public TwoFactorAuthenticationViewModel(
            ILogger<TwoFactorAuthenticationViewModel> logger,
            IFennoNoAuthenticationProvider fennoNoAuthenticationProvider)
        {
            _logger = logger;
            _fennoNoAuthenticationProvider = fennoNoAuthenticationProvider;
            Model = new TwoFactorAuthenticationModel();

            // With AutoReset true the 1000 ms tick repeats until the timer is stopped.
            _timerCountDown = new System.Timers.Timer(1000);
            _timerCountDown.Elapsed += OnCountDownTimerTick;
            _timerCountDown.AutoReset = true;
        }

        /// <summary>
        /// Runs on a thread-pool thread every second and sets the model on the main thread. After
        /// reaching zero it shows the expiry message, waits 2 seconds, raises the expiry event, and
        /// then closes the window.
        /// </summary>
        private async void OnCountDownTimerTick(object? sender, ElapsedEventArgs e)
        {
            if (_countDown <= 0)
            {
                _timerCountDown.Stop();

                InvokeOnMainThread(() => Model.StatusMessage = "Code is expired, try again to request it!");
                await Task.Delay(2000);
                CodeExpiredEvent?.Invoke(this, new CodeExpiredEventArgs());
                InvokeOnMainThread(() => CloseWindow());
            }
            else
            {
                // With a timeout of 3, ticks show 2, 1 and 0, and the fourth tick expires the
                // code.
                _countDown--;
                InvokeOnMainThread(() => Model.StatusMessage = $"Remaining time: {_countDown}s");
            }
        }

        private void ResetView()
		{
            // Replaces the whole model, dropping earlier providers, the code and the messages.
            Model = new TwoFactorAuthenticationModel
            {
                IsInProgress = false,
                StatusMessage = string.Empty,
                IsWaitingForCode = false,
                SelectedProvider = string.Empty,
                VerificationCode = string.Empty
            };
		}

		public async Task Submit()
        {
            Model.IsInProgress = true;
            // The same Submit sends the code first and verifies it afterwards, depending on
            // IsWaitingForCode.
            if (Model.IsWaitingForCode)
            {
                // Closing first also stops the countdown, so an expiry cannot follow a submitted
                // code.
                CloseWindow();
                await _credentialsAuthenticationViewModel.SetVerificationCodeAndAuthorizeAsync(Model.VerificationCode, _tenantId);
            }
            else
            {
                Model.StatusMessage = "Sending verification code";
                // On the first call the selected provider is the first one offered, unless the
                // user changed it.
                var (success, reason) = await _fennoNoAuthenticationProvider.SendTwoFactorCode(_userId, Model.SelectedProvider, _tenantId);
                if (success)
                {
                    WaitingForVerificationCode();
                }
                else
                {
                    // Trims periods and then whitespace at both ends, so "Code not sent." becomes
                    // "Code not sent".
                    Model.StatusMessage = reason.Trim('.').Trim();
                }
            }
            Model.IsInProgress = false;
        }

        private void WaitingForVerificationCode()
        {
            // Shows the starting value right away, before the first tick arrives a second later.
            Model.StatusMessage = $"Remaining time: {_countDown}s";
            Model.IsWaitingForCode = true;
            _timerCountDown.Start();
        }

        public void ShowWindow(NSObject parent, ICredentialsAuthenticationViewModel credentialsAuthenticationViewModel, long userId, IList<string> providers, int tenantId, int twoFactorAuthTimeOut)
		{
            // The countdown is set before the UI work is queued, so it is already in place when
            // the main thread runs; a countdown still running from an earlier show is stopped.
            _timerCountDown.Stop();
            _countDown = twoFactorAuthTimeOut > 0 ? twoFactorAuthTimeOut : CountDownDefault;
            InvokeOnMainThread(() =>
                {
                    ResetView();

                    // These fields are set inside the main-thread callback, and Submit reads them
                    // later.
                    _userId = userId;
                    _providers = providers;
                    _tenantId = tenantId;
                    _credentialsAuthenticationViewModel = credentialsAuthenticationViewModel;

                    Model.Providers = _providers.ToList();
                    // Null when the provider list is empty.
                    Model.SelectedProvider = _providers.FirstOrDefault();

                    // An open window is reused; the close handler routes a user-closed window
                    // through CloseWindow.
                    if (_window == null)
                    {
                        _window = new TwoFactorAuthenticationWindow("TwoFactorAuthenticationWindow", this);
                        _window.WindowControllerClosed += _window_WindowControllerClosed;
                    }
                    WindowHelper.BringWindowToFront(_window, true, true);
                }
            );
        }

        /// <summary>
        /// Closing the window directly also stops the countdown and clears the window reference.
        /// </summary>
        private void _window_WindowControllerClosed(object? sender, EventArgs e)
        {
            CloseWindow();
        }

        public void CloseWindow()
        {
            // The countdown ends with the window, so no expiry follows a submitted or closed dialog.
            _timerCountDown.Stop();
            // Prevent Thread exception when setting ViewModels Model properties in code
            InvokeOnMainThread(() =>
            {
                _window?.Close();
                // Nulling the window forces the next ShowWindow to create a new window.
                _window = null;
            });
        }
    }
}
