/*
 * Fetches a QR sign-in code from the authentication API and shows it on the attached view model.
 * GetQrCodeAsync lets only one request run at a time through the _isInProgress flag. It retries a
 * failed call once, then hands the response to UpdateQrInfo, which fills in the model's
 * verification URI and user code and builds the QR image on the main thread. Release clears both
 * the flag and the model's progress state. It runs after every request that got past the entry
 * check, whether that request succeeded or threw.
 */
using AppKit;
using Foundation;
using RogerClient.Agent.Mac.ViewModels;
using FennoNo.RogerClient.Agent.Shared.Helpers;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.RestApi;
using FennoNo.RogerClient.Application.Shared.RestApi.Authentication;
using FennoNo.RogerClient.Application.Shared.Services;
using Microsoft.Extensions.Logging;
using Polly;
using System;
using System.Threading;
using System.Threading.Tasks;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace RogerClient.Agent.Mac.Authorization.QRCode;

public class QRCodeBehavior
{
    private readonly object _lock = new();
    private QrAuthenticationViewModel _model;
    private bool _isInProgress;
    private readonly ILogger _logger;
    private readonly AuthenticationApi _authenticationApi;
    private readonly IDesktopClientAppIdProvider _appIdProvider;

    public QRCodeBehavior(ILogger logger, AuthenticationApi authenticationApi, IDesktopClientAppIdProvider appIdProvider)
    {
        _logger = logger;
        _authenticationApi = authenticationApi;
        _appIdProvider = appIdProvider;
    }

    public static QRCodeBehavior Attach(QrAuthenticationViewModel model, ILogger logger, AuthenticationApi authenticationApi, IDesktopClientAppIdProvider appIdProvider)
    {
        var behavior = new QRCodeBehavior(logger, authenticationApi, appIdProvider);
        behavior.ReAttach(model);
        return behavior;
    }

    public void ReAttach(QrAuthenticationViewModel model)
    {
        _model = model;
    }

    public void UpdateQrInfo(AuthenticateResponse authenticateResponse, Reference reference)
    {
        _logger.LogInformation(LogEvents.Authentication, "Updating QR Code | UserCode={UserCode}", authenticateResponse.UserCode);
        _model.Model.VerificationUri = authenticateResponse.VerificationUriComplete;
        // A user code is shown only for device references, read out of the complete verification
        // URL; user references show an empty code.
        if (reference == Reference.Device)
        {
            _model.Model.UserCode = UriHelper.GetCodeValueFromUrl(authenticateResponse.VerificationUriComplete);
        }
        else
        {
            _model.Model.UserCode = string.Empty;
        }

        // The NSImage and the progress flag are set on the main thread, while the URI and user
        // code above are set on the calling thread.
        NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
        {
            var nsdata = NSData.FromArray(QrCodeHelper.CreateQrCodeByteImageSource(authenticateResponse.VerificationUriComplete, 20));
            _model.Model.QrCode = new NSImage(nsdata);
            _model.Model.IsInProgress = false;
        });
    }

    public async Task<AuthenticateResponse> GetQrCodeAsync(Reference reference, int? tenantId, bool requestPairLogin, CancellationToken cancellation = default)
    {
        // A user reference needs a tenant; a device reference accepts a null tenantId.
        if (reference == Reference.User && !tenantId.HasValue)
        {
            throw new ArgumentNullException(nameof(tenantId), "User reference, but tenantId not specified");
        }

        // This check sits before the try block, so a rejected call returns null without clearing
        // the flag held by the call already in progress.
        if (!EnsureCanEntry())
        {
            return null;
        }

        try
        {
            // The single delay entry means two attempts in total. A failure logs an error, waits 1
            // second and retries, and a second failure propagates, with Release still run by the
            // finally block.
            var response = await Policy
                .Handle<Exception>()
                .WaitAndRetryAsync(new[] { TimeSpan.FromSeconds(1) }, (e, t) => _logger.LogError(LogEvents.QrCode, e, "Getting user-code failed"))
                .ExecuteAsync(c =>
                    _authenticationApi.AuthenticateAsync(reference, _appIdProvider.AppId, string.Empty, tenantId, requestPairLogin, c)
                    , cancellation);

            UpdateQrInfo(response, reference);

            return response;
        }
        finally
        {
            Release();
        }
    }

    private bool EnsureCanEntry()
    {
        // The lock makes checking and setting _isInProgress one step, so two concurrent callers
        // cannot both get true.
        lock (_lock)
        {
            if (_isInProgress)
            {
                return false;
            }

            _isInProgress = true;
        }

        return true;
    }

    public void Release()
    {
        _model.Model.IsInProgress = false;
        _isInProgress = false;
    }
}
