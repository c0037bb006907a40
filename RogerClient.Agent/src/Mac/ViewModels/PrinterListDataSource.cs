/*
 * Holds a list of printer views copied once from the sequence given at construction, and reports
 * its size as the table's row count; the table delegate reads the same list to draw and gate rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using Foundation;
using RogerClient.Agent.Mac.Services.FallbackPrinting;

namespace RogerClient.Agent.Mac.ViewModels 
{
    public class PrinterListDataSource : NSTableViewDataSource
    {
		public List<PrinterView> Data { get; }

        public PrinterListDataSource(IEnumerable<PrinterView> printers)
        {
            Data = printers.ToList();
        }

        public override nint GetRowCount(NSTableView tableView)
        {
            return Data.Count;
        }
    }
}
