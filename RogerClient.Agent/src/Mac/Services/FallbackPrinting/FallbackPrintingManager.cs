/*
 * Picks a fallback printer for a job by showing a window. With failover enabled and at least one
 * fallback profile for the session, it names the job in the window's model, brings the window to
 * front centered and modal, and returns the result that the model then holds. Options come through
 * IOptionsSnapshot, so the enabled flag reflects configuration current for the scope.
 */
using Microsoft.Extensions.Options;
using FennoNo.RogerClient.Agent.Shared.Services.FallbackPrinting;
using FennoNo.RogerClient.Agent.Shared.Services.Sessions;
using FennoNo.RogerClient.Application.Shared;
using FennoNo.RogerClient.Application.Shared.Configuration;
using RogerClient.Agent.Mac.Helpers;

namespace RogerClient.Agent.Mac.Services.FallbackPrinting
{
    public class FallbackPrintingManager : IFallbackPrinterManager
    {
        private readonly FallbackPrinterLastUsedWindow _fallbackPrinterLastUsedWindow;
        private readonly IUserSessionManager _userSessionManager;
        private readonly IOptionsSnapshot<GeneralOptions> _generalOptions;

        public FallbackPrintingManager(IUserSessionManager userSessionManager, FallbackPrinterLastUsedWindow fallbackPrinterLastUsedWindow, IOptionsSnapshot<GeneralOptions> generalOptions)
        {
            _userSessionManager = userSessionManager;
            _fallbackPrinterLastUsedWindow = fallbackPrinterLastUsedWindow;
            _generalOptions = generalOptions;
        }

        public FallbackNotificationResult GetFbReleasePrinter(Job job)
        {
            // With failover disabled no window is shown and the result is FeatureDisabled.
            if (!_generalOptions.Value.FailOverEnabled)
            {
                return new FallbackNotificationResult(FallbackWindowMessageResultCode.FeatureDisabled);
            }

            var profiles = _userSessionManager.FallbackPrintingProfileManager.GetFbPrintersProfiles();

            // With null or empty profiles the result stays Canceled and no window opens.
            FallbackNotificationResult result = new FallbackNotificationResult(FallbackWindowMessageResultCode.Canceled);
            if (profiles?.Count > 0)
            {
                // The job name goes into the model before the window is shown so that the window
                // can display it.
                _fallbackPrinterLastUsedWindow.Model.JobToDisplay = job.Name;
                WindowHelper.BringWindowToFront(_fallbackPrinterLastUsedWindow, center: true, runAsModal: true);
                // This is read after BringWindowToFront returns, so it holds whatever the window
                // stored while it was shown.
                result = _fallbackPrinterLastUsedWindow.Model.FallbackNotificationResult;
            }

            return result;
        }
    }
}
