/*
 * Backs the fallback printing window with localized label texts, a bindable last-job string and a
 * list of printers. Initialize reads the fallback printer profiles from the user session and wraps
 * each one in a PrinterView. If there are none, it records a NoPrintersAvailable result and
 * returns an empty list. Otherwise it creates a PrinterCheckerAvailability over that same list,
 * with the interval and localized available/unavailable texts, checks once and then starts it.
 */
using AppKit;
using Autofac;
using Foundation;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using RogerClient.Agent.Mac.Services.FallbackPrinting;
using FennoNo.RogerClient.Agent.Shared.Localization;
using FennoNo.RogerClient.Agent.Shared.Services.Sessions;
using FennoNo.RogerClient.Agent.Shared.Services.FallbackPrinting;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using System.Runtime.CompilerServices;

namespace RogerClient.Agent.Mac.ViewModels
{
    /// <summary>
    /// Registering under this name exposes the class to the Objective-C runtime, so the window can
    /// bind to the Export keys below.
    /// </summary>
    [Register("FallbackPrinterLastUsedViewModel")]
    public class FallbackPrinterLastUsedViewModel : BaseViewModel, IFallbackPrinterLastUsedViewModel
    {
        /// <summary>
        /// Passed unchanged as the checker's interval; the unit is whatever
        /// PrinterCheckerAvailability expects.
        /// </summary>
        private const int printerCheckerInterval = 3000;
        private readonly ILogger<FallbackPrinterLastUsedViewModel> _logger;
        private readonly IUserSessionManager _userSessionManager;
        private readonly IStringLocalizer<Roger> _localizer;

        private string _jobToDisplay;
        public PrinterCheckerAvailability PrinterChecker { get; private set; }

        /// <summary>
        /// Text label above the printer selection in Fallback Printing Window
        /// </summary>
        [Export("ReachedOutServerLabel")]
        public string ReachedOutServerLabel
        {
            // Looked up from the localizer on every read rather than cached.
            get { return _localizer["Fb_ReachedOutServerLabel"]; }
        }

        /// <summary>
        /// Text label below the title in Fallback Printing Window
        /// </summary>
        [Export("DescriptionLabel")]
        public string DescriptionLabel
        {
            get { return _localizer["Fb_DescriptionLabel"]; }
        }

        /// <summary>
        /// Last print job data to show in Fallback Printing Window
        /// </summary>
        [Export("JobToDisplay")]
        public string JobToDisplay
        {
            get { return _jobToDisplay; }
            set
            {
                // The changing notice comes before the assignment and the changed notice after it,
                // each carrying the name "JobToDisplay". Both fire even when the new value equals
                // the old one.
                OnPropertyChanging();
                _jobToDisplay = value;
                OnPropertyChanged();
            }
        }
        public FallbackNotificationResult FallbackNotificationResult { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public FallbackPrinterLastUsedViewModel(ILogger<FallbackPrinterLastUsedViewModel> logger,
                                    IUserSessionManager userSessionManager,
                                    IStringLocalizer<Roger> localizer) 
        {
            _logger = logger;
            _userSessionManager = userSessionManager;
            _localizer = localizer;
        }

        /// <summary>
        /// Initializes the window and starts checker which is check printer availability.
        /// </summary>
        /// <returns> List of PrinterView objects. </returns>
        public List<PrinterView> Initialize()
        {
            // ToList produces one list, so the count check, the checker and the caller all share
            // the same PrinterView objects.
            var initResult = _userSessionManager.FallbackPrintingProfileManager.GetFbPrintersProfiles().Select(p => new PrinterView(p.PrinterData)).ToList();

            if (initResult.Count == 0)
            {
                // Set only on this path; a non-empty result leaves any earlier value in place.
                FallbackNotificationResult = new FallbackNotificationResult(FallbackWindowMessageResultCode.NoPrintersAvailable, null);

                // PrinterChecker is neither created nor started here, so it keeps its earlier
                // value, which is null if Initialize has never found printers.
                return new List<PrinterView>();
            }

            PrinterChecker = new PrinterCheckerAvailability(initResult, printerCheckerInterval, _localizer["Fb_Printer_Unavailable"].Value, _localizer["Fb_Printer_Available"].Value);
            // A single Check runs before Start begins the repeated checking.
            PrinterChecker.Check();
            PrinterChecker.Start();

            return initResult;
        }
    }
}
