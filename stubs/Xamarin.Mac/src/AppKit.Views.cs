// Stand-in for Xamarin.Mac (the macOS UI host, which cannot run here): AppKit's views, controls, tables and drawing values.
using System.Runtime.InteropServices;
using CoreAnimation;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit;

public class NSResponder : NSObject
{
    public NSResponder() { }
    public NSResponder(NSCoder coder) { }
    protected NSResponder(NSObjectFlag t) : base(t) { }
    protected internal NSResponder(NativeHandle handle) : base(handle) { }

    public virtual void MouseEntered(NSEvent theEvent) { }
    public virtual void MouseExited(NSEvent theEvent) { }
    public virtual void MouseDown(NSEvent theEvent) { }
    public virtual bool BecomeFirstResponder() => true;
}

public class NSView : NSResponder
{
    private readonly List<NSView> _subviews = new();
    private readonly List<NSTrackingArea> _trackingAreas = new();
    private NSWindow _window;

    public NSView() { }
    public NSView(CGRect frameRect) => Frame = frameRect;
    public NSView(NSCoder coder) : base(coder) { }
    protected NSView(NSObjectFlag t) : base(t) { }
    protected internal NSView(NativeHandle handle) : base(handle) { }

    public CGRect Frame { get; set; }
    public CGRect Bounds => new(0, 0, Frame.Width, Frame.Height);
    public CALayer Layer { get; set; }
    public bool WantsLayer { get; set; }
    public bool Hidden { get; set; }
    public string Identifier { get; set; }
    public NSView Superview { get; private set; }

    public NSWindow Window
    {
        get => _window ?? Superview?.Window;
        internal set => _window = value;
    }

    public NSView[] Subviews => _subviews.ToArray();

    public NSTrackingArea[] TrackingAreas() => _trackingAreas.ToArray();

    /// <summary>
    /// Unlike AppKit, which first removes a view from its current superview, this stub leaves aView
    /// in its old parent's list and appends it again even when it is already a subview here.
    /// </summary>
    public void AddSubview(NSView aView)
    {
        aView.Superview = this;
        _subviews.Add(aView);
    }

    /// <summary>
    /// Does nothing in this stub; AppKit's layoutSubtreeIfNeeded runs any pending Auto Layout pass
    /// on the view and its subviews.
    /// </summary>
    public void LayoutSubtreeIfNeeded() { }
    public void AddTrackingArea(NSTrackingArea trackingArea) => _trackingAreas.Add(trackingArea);
}

public class NSControl : NSView
{
    private string _stringValue = string.Empty;
    private NSAttributedString _attributedStringValue;

    public NSControl() { }
    public NSControl(CGRect frameRect) : base(frameRect) { }
    public NSControl(NSCoder coder) : base(coder) { }
    protected NSControl(NSObjectFlag t) : base(t) { }
    protected internal NSControl(NativeHandle handle) : base(handle) { }

    public event EventHandler Activated;

    public string StringValue
    {
        get => _stringValue;
        set
        {
            _stringValue = value ?? string.Empty;
            _attributedStringValue = null;
        }
    }

    public NSAttributedString AttributedStringValue
    {
        get => _attributedStringValue ?? new NSAttributedString(_stringValue);
        set
        {
            StringValue = value?.Value;
            _attributedStringValue = value;
        }
    }

    internal void RaiseActivated() => Activated?.Invoke(this, EventArgs.Empty);
}

public class NSButton : NSControl
{
    public NSButton() { }
    public NSButton(CGRect frameRect) : base(frameRect) { }
    public NSButton(NSCoder coder) : base(coder) { }
    protected NSButton(NSObjectFlag t) : base(t) { }
    protected internal NSButton(NativeHandle handle) : base(handle) { }

    public string Title { get; set; } = string.Empty;
    public NSImage Image { get; set; }

    /// <summary>Raises Activated, as a click does.</summary>
    public void PerformClick(NSObject sender) => RaiseActivated();
    public override void MouseDown(NSEvent theEvent) => PerformClick(this);
}

public class NSStatusBarButton : NSButton
{
}

public class NSTextField : NSControl
{
    public NSTextField() { }
    public NSTextField(CGRect frameRect) : base(frameRect) { }
    public NSTextField(NSCoder coder) : base(coder) { }
    protected NSTextField(NSObjectFlag t) : base(t) { }
    protected internal NSTextField(NativeHandle handle) : base(handle) { }

    /// <summary>Raised when the user edits the text (the `type` input command).</summary>
    public event EventHandler Changed;

    public NSColor BackgroundColor { get; set; }
    public NSColor TextColor { get; set; }
    public bool Bordered { get; set; } = true;
    public bool Selectable { get; set; } = true;
    public bool Editable { get; set; } = true;
    public NSLineBreakMode LineBreakMode { get; set; }

    internal void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);
}

public class NSSecureTextField : NSTextField
{
    public NSSecureTextField() { }
    public NSSecureTextField(CGRect frameRect) : base(frameRect) { }
    public NSSecureTextField(NSCoder coder) : base(coder) { }
}

public class NSComboBox : NSTextField
{
    public NSComboBox() { }
    public NSComboBox(CGRect frameRect) : base(frameRect) { }
    public NSComboBox(NSCoder coder) : base(coder) { }

    public event EventHandler SelectionChanged;

    public bool UsesDataSource { get; set; }
    public NSComboBoxDataSource DataSource { get; set; }
    public nint SelectedIndex { get; private set; } = -1;

    /// <summary>Number of items; only a data source supplies items here.</summary>
    public nint Count => UsesDataSource && DataSource is not null ? DataSource.ItemCount(this) : 0;

    public NSObject GetItemObject(nint index) => DataSource?.ObjectValueForItem(this, index);

    /// <summary>Selects the item (an index out of range clears the selection), shows its text and raises SelectionChanged.</summary>
    public void SelectItem(nint itemIndex)
    {
        SelectedIndex = itemIndex >= 0 && itemIndex < Count ? itemIndex : -1;
        if (SelectedIndex >= 0)
            StringValue = GetItemObject(SelectedIndex)?.ToString();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
}

public class NSImageView : NSControl
{
    public NSImage Image { get; set; }
}

public class NSTableView : NSControl
{
    public NSTableViewDelegate Delegate { get; set; }
    public NSTableViewDataSource DataSource { get; set; }
    public nint SelectedRow { get; private set; } = -1;
    public nint RowCount => DataSource?.GetRowCount(this) ?? 0;
    public NSTableHeaderView HeaderView { get; set; } = new();
    public CGSize IntercellSpacing { get; set; }
    public bool AllowsColumnSelection { get; set; }

    /// <summary>
    /// Only stores the row in this stub: byExtendingSelection is ignored, the row is not checked
    /// against RowCount, and the delegate is not told of the change, whereas AppKit posts a
    /// selection-did-change notification.
    /// </summary>
    public void SelectRow(nint row, bool byExtendingSelection) => SelectedRow = row;
    /// <summary>
    /// Does nothing in this stub; AppKit's reloadData asks the data source and delegate again for
    /// rows and cell views.
    /// </summary>
    public void ReloadData() { }

    /// <summary>There are no nib cell prototypes here, so this always returns null.</summary>
    public NSView MakeView(string identifier, NSObject owner) => null;
}

public class NSTableColumn : NSObject
{
    public NSTableColumn() { }
    public NSTableColumn(string identifier) => Identifier = identifier;

    public string Identifier { get; set; }
}

public class NSTableCellView : NSView
{
}

public class NSTableHeaderView : NSView
{
}

public class NSStackView : NSView
{
    public NSUserInterfaceLayoutOrientation Orientation { get; set; }
    public NSLayoutAttribute Alignment { get; set; }

    public void AddArrangedSubview(NSView view) => AddSubview(view);
}

public class NSTableViewDataSource : NSObject
{
    public virtual nint GetRowCount(NSTableView tableView) => 0;
}

public class NSTableViewDelegate : NSObject
{
    public virtual void SelectionDidChange(NSNotification notification) { }
    public virtual bool ShouldSelectRow(NSTableView tableView, nint row) => true;
    public virtual NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row) => null;
}

public class NSComboBoxDataSource : NSObject
{
    public virtual string CompletedString(NSComboBox comboBox, string uncompletedString) => null;
    public virtual nint IndexOfItem(NSComboBox comboBox, string value) => -1;
    public virtual nint ItemCount(NSComboBox comboBox) => 0;
    public virtual NSObject ObjectValueForItem(NSComboBox comboBox, nint index) => null;
}

public class NSImage : NSObject
{
    private readonly byte[] _data;

    public NSImage() => _data = Array.Empty<byte>();
    public NSImage(NSData data) => _data = data.ToArray();

    private NSImage(byte[] data, string name)
    {
        _data = data;
        Name = name;
    }

    public string Name { get; private set; }
    public CGSize Size { get; set; }
    public bool Template { get; set; }

    /// <summary>The file Contents/Resources/&lt;name&gt; beside the program, or null when it is absent.</summary>
    public static NSImage ImageNamed(string name)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Contents", "Resources", name);
        return File.Exists(path) ? new NSImage(File.ReadAllBytes(path), name) : null;
    }

    public override string ToString() => $"NSImage {Name ?? "(data)"} {_data.Length} bytes";
}

public class NSColor : NSObject
{
    private readonly string _name;

    private NSColor(string name) => _name = name;

    public static NSColor White { get; } = new("white");
    public static NSColor Black { get; } = new("black");
    public static NSColor Clear { get; } = new("clear");
    public static NSColor LightGray { get; } = new("lightGray");

    public override string ToString() => _name;
}

public class NSAppearance : NSObject
{
    private NSAppearance(string name) => Name = name;

    public static NSString NameAqua { get; } = new("NSAppearanceNameAqua");
    public static NSString NameDarkAqua { get; } = new("NSAppearanceNameDarkAqua");

    /// <summary>Aqua (light) unless changed, e.g. to GetAppearance(NameDarkAqua).</summary>
    public static NSAppearance CurrentAppearance { get; set; } = new(NameAqua);
    public string Name { get; }

    public static NSAppearance GetAppearance(NSString name) => new(name);
}

public class NSCursor : NSObject
{
    private NSCursor() { }

    public static NSCursor ArrowCursor { get; } = new();
    public static NSCursor PointingHandCursor { get; } = new();
    /// <summary>
    /// Always the arrow cursor in this stub; AppKit reports the cursor actually shown by the
    /// system.
    /// </summary>
    public static NSCursor CurrentSystemCursor => ArrowCursor;

    /// <summary>
    /// Push and Pop keep no cursor stack in this stub; AppKit's push makes the cursor current and
    /// pop restores the previous one.
    /// </summary>
    public void Push() { }
    public void Pop() { }
}

public class NSEvent : NSObject
{
}

public class NSTrackingArea : NSObject
{
    public NSTrackingArea(CGRect rect, NSTrackingAreaOptions options, NSObject owner, NSDictionary userInfo)
    {
        Rect = rect;
        Options = options;
        Owner = owner;
        UserInfo = userInfo;
    }

    public CGRect Rect { get; }
    public NSTrackingAreaOptions Options { get; }
    public NSObject Owner { get; }
    public NSDictionary UserInfo { get; }
}

public class NSScreen : NSObject
{
    private NSScreen() { }

    public static NSScreen MainScreen { get; } = new();
    /// <summary>
    /// A fixed 1440 × 900 rectangle in this stub; AppKit reports the main screen's real frame.
    /// </summary>
    public CGRect Frame { get; } = new(0, 0, 1440, 900);
}

public class NSStringAttributes
{
    public int? UnderlineStyle { get; set; }
}

public class NSBezierPath : NSObject
{
    private readonly List<(NSBezierPathElement Element, CGPoint[] Points)> _elements = new();

    public nint ElementCount => _elements.Count;

    /// <summary>A rectangle with quarter-ellipse corners: move, then 4 × (line, curve), then close.</summary>
    public static NSBezierPath FromRoundedRect(CGRect rect, NFloat xRadius, NFloat yRadius)
    {
        var rx = NFloat.Min(NFloat.Abs(xRadius), rect.Width / 2);
        var ry = NFloat.Min(NFloat.Abs(yRadius), rect.Height / 2);
        var kx = rx * (NFloat)0.5522847498; // control-point distance of a cubic quarter circle
        var ky = ry * (NFloat)0.5522847498;
        NFloat x0 = rect.X, y0 = rect.Y, x1 = rect.X + rect.Width, y1 = rect.Y + rect.Height;

        var path = new NSBezierPath();
        path.Add(NSBezierPathElement.MoveTo, P(x0 + rx, y0));
        path.Add(NSBezierPathElement.LineTo, P(x1 - rx, y0));
        path.Add(NSBezierPathElement.CurveTo, P(x1 - rx + kx, y0), P(x1, y0 + ry - ky), P(x1, y0 + ry));
        path.Add(NSBezierPathElement.LineTo, P(x1, y1 - ry));
        path.Add(NSBezierPathElement.CurveTo, P(x1, y1 - ry + ky), P(x1 - rx + kx, y1), P(x1 - rx, y1));
        path.Add(NSBezierPathElement.LineTo, P(x0 + rx, y1));
        path.Add(NSBezierPathElement.CurveTo, P(x0 + rx - kx, y1), P(x0, y1 - ry + ky), P(x0, y1 - ry));
        path.Add(NSBezierPathElement.LineTo, P(x0, y0 + ry));
        path.Add(NSBezierPathElement.CurveTo, P(x0, y0 + ry - ky), P(x0 + rx - kx, y0), P(x0 + rx, y0));
        path.Add(NSBezierPathElement.ClosePath);
        return path;

        static CGPoint P(NFloat x, NFloat y) => new(x, y);
    }

    /// <summary>The element's points: one for move and line, control points then end point for a curve, none for close.</summary>
    public NSBezierPathElement ElementAt(nint index, out CGPoint[] points)
    {
        var (element, elementPoints) = _elements[(int)index];
        points = (CGPoint[])elementPoints.Clone();
        return element;
    }

    private void Add(NSBezierPathElement element, params CGPoint[] points) => _elements.Add((element, points));
}
