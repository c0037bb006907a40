/*
 * Draws and gates the rows of a printer table from the data source's shared list. A column with
 * identifier "ActiveColumn" shows a small circle layer whose colour arguments depend on the
 * printer's IsActive flag. Every other column shows a vertical stack holding a name field and a
 * brand and address field. Only active printers can be selected, and each selection change is
 * passed on as a row index. Cell views are reused by identifier when the table can supply one, and
 * built on first use otherwise.
 */
using System;
using AppKit;
using Foundation;
using RogerClient.Agent.Mac.Services.FallbackPrinting;

namespace RogerClient.Agent.Mac.ViewModels 
{
    public class PrinterListTableDelegate : NSTableViewDelegate
    {
        /// <summary>
        /// Both text fields get this same identifier; views are looked up by the stack and status
        /// identifiers instead.
        /// </summary>
        private const string PrinterDescriptionCellIdentifier = "CellIdentifier";
        private readonly PrinterListDataSource _dataSource;

		/// <summary>
		/// Carries the table's SelectedRow cast to int, which AppKit reports as -1 when the
		/// selection is cleared.
		/// </summary>
		public event EventHandler<int> SelectedRowChanged;

		public PrinterListTableDelegate(PrinterListDataSource dataSource)
        {
            _dataSource = dataSource;
        }

        public override void SelectionDidChange(NSNotification notification)
        {
            // With no subscribers the notification is ignored, and the table view is not even
            // read.
            if(SelectedRowChanged is null)
            {
                return;
            }
            var tableView = (NSTableView)notification.Object;
            SelectedRowChanged?.Invoke(this, (int)tableView.SelectedRow);
        }

		public override bool ShouldSelectRow(NSTableView tableView, nint row)
		{
            // Reloads every row before answering, so cell views are requested again; the row index
            // must be within the data list.
            tableView.ReloadData();
            // Inactive printers return false, so clicking them leaves the selection unchanged and
            // no SelectedRowChanged follows.
            return _dataSource.Data[(int)row].IsActive;
		}
        public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
        {
            tableView.AllowsColumnSelection = false;
            // Any column whose identifier is not exactly "ActiveColumn" is treated as the
            // description column.
            if (tableColumn.Identifier == "ActiveColumn")
            {
                return UpdateActiveColumn(tableView, row);
            }
            return UpdatePrinterDescriptionCell(tableView, row);
        }

        private NSView UpdateActiveColumn(NSTableView tableView, nint row)
        {
            // MakeView returns null when the table has no reusable view for this identifier, so a
            // plain cell view is created instead.
            NSView view = tableView.MakeView("PrinterStatusView", this);
            if(view is null)
            {
                view = new NSTableCellView();
            }
            // Both states use the same 10 by 10 frame at (15, 15); only the colour arguments
            // differ.
            if (_dataSource.Data[(int)row].IsActive)
            {
                view.Layer = GraphicUtils.CircleCAShapeLayer(new CoreGraphics.CGRect(15, 15, 10, 10), 102, 230, 0, 100);
            }
            else
            {
                view.Layer = GraphicUtils.CircleCAShapeLayer(new CoreGraphics.CGRect(15, 15, 10, 10), 180, 180, 180, 100);
            }
            return view;
        }

        private NSView UpdatePrinterDescriptionCell(NSTableView tableView, nint row)
        {
            var item = _dataSource.Data[(int)row];
            // The cast throws if the table returns a view for this identifier that is not a stack
            // view.
            NSStackView descriptionStackView = (NSStackView)tableView.MakeView("PrinterDescriptionStackView", this);
            NSTextField nameTextField;
            NSTextField infoTextField;
            if (descriptionStackView is null)
            {
                descriptionStackView = new NSStackView { Orientation = NSUserInterfaceLayoutOrientation.Vertical };
                descriptionStackView.Alignment = NSLayoutAttribute.CenterY;
                NSColor color;
				// The text colour is chosen only when the stack is first built, so a reused stack
				// keeps the colour it was created with. It is white under the dark appearance or
				// when this row is the selected one, and black otherwise.
				if (NSAppearance.CurrentAppearance.Name == NSAppearance.NameDarkAqua || tableView.SelectedRow == row)
                {
                    color = NSColor.White;
                }
                else
                {
                    color = NSColor.Black;
                }
                nameTextField = new NSTextField
                {
                    Identifier = PrinterDescriptionCellIdentifier,
                    BackgroundColor = NSColor.Clear,
                    Bordered = false,
                    Selectable = true,
                    Editable = false,
                    LineBreakMode = NSLineBreakMode.TruncatingTail,
                    TextColor = item.IsActive ? color : NSColor.LightGray
				};
                infoTextField = new NSTextField
                {
                    Identifier = PrinterDescriptionCellIdentifier,
                    BackgroundColor = NSColor.Clear,
                    Bordered = false,
                    Selectable = true,
                    Editable = false,
                    LineBreakMode = NSLineBreakMode.TruncatingTail,
                    TextColor = NSColor.LightGray
                };
                descriptionStackView.AddArrangedSubview(nameTextField);
                descriptionStackView.AddArrangedSubview(infoTextField);
            }
            else
            {
                // A reused stack must hold the name field at index 0 and the info field at index
                // 1, in the order they were added above.
                nameTextField = (NSTextField)descriptionStackView.Subviews[0];
                infoTextField = (NSTextField)descriptionStackView.Subviews[1];
            }
            nameTextField.StringValue = item.DisplayName;
            // Brand and address text are joined by a tab on the second line.
            infoTextField.StringValue = $"{item.Brand}\t{item.IpAddressesText}";
            return descriptionStackView;
        }
    }

}
