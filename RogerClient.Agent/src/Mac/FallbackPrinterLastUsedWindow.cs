/*
 * Popover window that lists printers from its view model and records the user's pick, or a cancel,
 * on the model as a FallbackNotificationResult before closing. ShowWindow loads the list from
 * Model.Initialize, binds a new data source and delegate to the table, and subscribes to the
 * printer checker's PrintersChecked event. Close stops the checker and unsubscribes. Each check
 * reloads the table on the main thread and tries to keep the previous selection. PrinterIsSelected
 * follows the table selection and is KVO-observable, so bindings can react to it.
 */
using System;
using System.Collections.Generic;

using AppKit;
using CoreGraphics;
using Foundation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ObjCRuntime;

using FennoNo.RogerClient.Agent.Shared.Services;
using FennoNo.RogerClient.Agent.Shared.Services.FallbackPrinting;
using FennoNo.RogerClient.Application.Shared.Configuration;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.Server.Roger;

using RogerClient.Agent.Mac.Control;
using RogerClient.Agent.Mac.Providers;
using RogerClient.Agent.Mac.Services.FallbackPrinting;
using RogerClient.Agent.Mac.ViewModels;

namespace RogerClient.Agent.Mac
{
    [Register("FallbackPrinterLastUsedWindow")]
    public class FallbackPrinterLastUsedWindow : NSPopoverWindowController<FallbackPrinterLastUsedViewModel>
    {
        /// <summary>
        /// The setter wraps the change in will and did notifications so KVO bindings update.
        /// </summary>
        [Export("PrinterIsSelected")]
        public bool PrinterIsSelected
        {
            get => _printerIsSelected;
            set
            {
                WillChangeValue(nameof(PrinterIsSelected));
                _printerIsSelected = value;
                DidChangeValue(nameof(PrinterIsSelected));
            }
        }
        
        private List<PrinterView> _printers = new List<PrinterView>();
        
        /// <summary>
        /// Each assignment builds a new data source and delegate for the list. PrintersTableView
        /// must already be connected, which is why ShowWindow calls base.ShowWindow first.
        /// </summary>
        public List<PrinterView> Printers
        {
            private get { return _printers; }
            set
            {
                _printers = value;
                var dataSource = new PrinterListDataSource(_printers);
                var tableViewDelegate = new  PrinterListTableDelegate(dataSource);
                tableViewDelegate.SelectedRowChanged += (o, selectedRow) =>
                {
                    // SelectedRow is -1 when nothing is selected, so the flag is true only for
                    // rows 0 and up.
                    PrinterIsSelected = (selectedRow >= 0);
                };
                PrintersTableView.Delegate = tableViewDelegate;
                PrintersTableView.DataSource = dataSource;
            }
        }
        
        private readonly ILogger _logger;
        private bool _printerIsSelected;
        
        private readonly IDialogBoxProvider _dialogBoxProvider;
        
        private readonly IAgentTenantManager _agentTenantManager;
        private readonly ICurrentTenantProvider _currentTenantProvider;
        private readonly IOptionsSnapshot<RogerInstallationOptions> _rogerOptions;
        
        /// <summary>
        /// Constructor the container uses; it passes the nib name to base and attaches the view
        /// model as Model.
        /// </summary>
        public FallbackPrinterLastUsedWindow(ILogger<FallbackPrinterLastUsedWindow> logger, CredentialsAuthenticationViewModel credentialsAuth, IDialogBoxProvider dialogBoxProvider, IOptionsSnapshot<RogerInstallationOptions> rogerOptions, IAgentTenantManager agentTenantManager, FallbackPrinterLastUsedViewModel fallbackPrinterLastUsedViewModel) : base("FallbackPrinterLastUsedWindow")
        {
            _logger = logger;
            Model = fallbackPrinterLastUsedViewModel;
            _dialogBoxProvider = dialogBoxProvider;
            _rogerOptions = rogerOptions;
            _agentTenantManager = agentTenantManager;
        }

        #region Constructors

        /// <summary>
        /// Leaves Model and the injected services unset.
        /// </summary>
        public FallbackPrinterLastUsedWindow()
            : base("FallbackPrinterLastUsedWindow", null)
        {
        }

        // Called when created from unmanaged code
        protected FallbackPrinterLastUsedWindow(NativeHandle handle) : base(handle)
        {
        }

        #endregion

        #region Override Methods

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            Window.WillClose += Window_WillClose;
        }

        private void Window_WillClose(object sender, EventArgs e)
        {
            // Returns the app to the Accessory activation policy when the window closes; on macOS
            // that means no Dock icon.
            NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Accessory;
        }

        private void OnPrintersChecked(object sender, List<PrinterView> e)
        {
            // Queued on the main thread because AppKit views may be touched only there; the call
            // returns before the reload runs.
            NSRunLoop.Main.BeginInvokeOnMainThread(() =>
            {
                var selectedIndex = PrintersTableView.SelectedRow;
                PrintersTableView.ReloadData();
                // Restores the earlier row only if one was selected and the delegate still allows
                // it. For example, row 2 stays selected if it is still selectable, and otherwise
                // the selection is not restored.
                if (selectedIndex != -1 && PrintersTableView.Delegate.ShouldSelectRow(PrintersTableView, selectedIndex))
                {
                    PrintersTableView.SelectRow(selectedIndex, false);
                }
            });
        }

        public override void ShowWindow(NSObject sender)
        {
            try
            {
                base.ShowWindow(sender);
                // Assigned after base.ShowWindow so the table outlet exists.
                Printers = Model.Initialize();
                // Close removes this handler, so each show should be matched by a close.
                Model.PrinterChecker.PrintersChecked += OnPrintersChecked;
                PrintersTableView.HeaderView = null;
                // Leaves a 10-point vertical gap between rows and no horizontal gap.
                PrintersTableView.IntercellSpacing = new CGSize(0, 10);
                // The new data source starts with no selection, so the flag is reset to match.
                PrinterIsSelected = false;
            }
            catch (Exception ex)
            {
                // Exceptions are only written to the console, and the window may stay partly set
                // up.
                Console.Write(ex);
            }
        }
        
        public override void Close()
        {
            base.Close();

            // The checker is stopped before the handler is removed.
            Model.PrinterChecker.Stop();
            Model.PrinterChecker.PrintersChecked -= OnPrintersChecked;
        }
        #endregion

        #region UI Actions

        [Outlet] private NSTableView PrintersTableView { get; set; }

        [Action("OnCancelButtonClicked:")]
        private void OnCancelButtonClicked(NSButton sender)
        {
            Model.FallbackNotificationResult = new FallbackNotificationResult(FallbackWindowMessageResultCode.Canceled, null);
            Close();
        }

        [Action("OnPrintButtonClicked:")]
        private void OnPrintButtonClicked(NSButton sender)
        {
            var row = PrintersTableView.SelectedRow;
            // Expects a selected row, as tracked by PrinterIsSelected. The index refers to
            // _printers, the same list the data source shows.
            Model.FallbackNotificationResult = new FallbackNotificationResult(FallbackWindowMessageResultCode.Ok, _printers[(int)row]);
            Close();
        }
        #endregion

        /// <summary>
        /// Disposes the table outlet and clears the reference.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (PrintersTableView != null)
            {
                PrintersTableView.Dispose();
                PrintersTableView = null;
            }
        }
    }
}
