// Stand-in for Xamarin.Mac (the macOS UI host, which cannot run here): AppKit's windows, panels and window/view controllers.
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit;

public class NSWindow : NSResponder
{
    private readonly Dictionary<NSWindowButton, NSButton> _standardButtons = new();
    private bool _closing;

    public NSWindow() { }
    public NSWindow(NSCoder coder) : base(coder) { }
    protected NSWindow(NSObjectFlag t) : base(t) { }
    protected internal NSWindow(NativeHandle handle) : base(handle) { }

    /// <summary>Raised by Close, before the window is hidden.</summary>
    public event EventHandler WillClose;

    public CGRect Frame { get; private set; } = new(0, 0, 400, 120);
    public string Title { get; set; } = string.Empty;
    public bool IsVisible { get; private set; }
    public bool IsOpaque { get; set; } = true;
    public bool TitlebarAppearsTransparent { get; set; }
    public NSWindowTitleVisibility TitleVisibility { get; set; }
    public bool ShowsToolbarButton { get; set; } = true;
    public NSWindowStyle StyleMask { get; set; } = NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Miniaturizable | NSWindowStyle.Resizable;
    public NSWindowAnimationBehavior AnimationBehavior { get; set; }
    public NSWindowLevel Level { get; set; }
    public NSResponder FirstResponder { get; private set; }

    /// <summary>The controller whose nib created this window (the printed owner), if any.</summary>
    public NSWindowController WindowController { get; internal set; }

    public NSButton StandardWindowButton(NSWindowButton b)
    {
        if (!_standardButtons.TryGetValue(b, out var button))
            _standardButtons[b] = button = new NSButton();
        return button;
    }

    public void SetFrameOrigin(CGPoint aPoint) => Frame = new CGRect(aPoint, Frame.Size);

    public void Center()
    {
        var screen = NSScreen.MainScreen.Frame;
        SetFrameOrigin(new CGPoint(screen.X + (screen.Width - Frame.Width) / 2, screen.Y + (screen.Height - Frame.Height) / 2));
    }

    /// <summary>Shows the window; the host prints `window opened` once the current main-queue work is done.</summary>
    public void MakeKeyAndOrderFront(NSObject sender)
    {
        if (IsVisible)
            return;
        IsVisible = true;
        Host.WindowShown(this);
    }

    public bool MakeFirstResponder(NSResponder aResponder)
    {
        FirstResponder = aResponder;
        return true;
    }

    /// <summary>Raises WillClose, then hides the window (printing `window closed` if it was visible).</summary>
    public virtual void Close()
    {
        if (_closing)
            return;
        _closing = true;
        try
        {
            WillClose?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _closing = false;
            if (IsVisible)
            {
                IsVisible = false;
                Host.WindowHidden(this);
            }
        }
    }
}

public class NSPanel : NSWindow
{
    public NSPanel() { }
    public NSPanel(NSCoder coder) : base(coder) { }
    protected NSPanel(NSObjectFlag t) : base(t) { }
    protected internal NSPanel(NativeHandle handle) : base(handle) { }
}

/// <summary>Begin prints `panel NSSavePanel &lt;name&gt;`; the `panel &lt;path&gt;|cancel` input command answers it.</summary>
public class NSSavePanel : NSPanel
{
    public bool CanCreateDirectories { get; set; }
    public string NameFieldStringValue { get; set; } = string.Empty;
    public NSUrl Url { get; internal set; }

    public void Begin(NSSavePanelComplete onComplete) => Host.BeginSavePanel(this, onComplete);
}

/// <summary>
/// Loads its "nib" on first access to Window (or on ShowWindow): creates the window (the NSWindow subclass
/// registered under the nib name, else a plain NSWindow), one object per [Outlet] property, then calls
/// AwakeFromNib on the outlets, the window and the controller.
/// </summary>
public class NSWindowController : NSResponder
{
    private NSWindow _window;
    private bool _loaded;

    public NSWindowController() => Host.Track(this);
    public NSWindowController(string windowNibName) : this() => WindowNibName = windowNibName;

    public NSWindowController(string windowNibName, NSObject owner) : this()
    {
        WindowNibName = windowNibName;
        Owner = owner;
    }

    public NSWindowController(NSWindow window) : this()
    {
        _window = window;
        _loaded = true;
        if (window is not null)
            window.WindowController = this;
    }

    public NSWindowController(NSCoder coder) : base(coder) => Host.Track(this);
    protected NSWindowController(NSObjectFlag t) : base(t) => Host.Track(this);
    protected internal NSWindowController(NativeHandle handle) : base(handle) => Host.Track(this);

    public string WindowNibName { get; }
    public NSObject Owner { get; }
    public bool IsWindowLoaded => _loaded;

    public NSWindow Window
    {
        get
        {
            LoadWindowIfNeeded();
            return _window;
        }
    }

    internal NSWindow LoadedWindow => _window;

    public virtual void ShowWindow(NSObject sender)
    {
        LoadWindowIfNeeded();
        _window?.MakeKeyAndOrderFront(sender);
    }

    /// <summary>Closes the window if it was loaded.</summary>
    public virtual void Close() => _window?.Close();

    private void LoadWindowIfNeeded()
    {
        if (_loaded)
            return;
        _loaded = true;
        _window = Host.CreateWindow(WindowNibName ?? Host.NibNameOf(this));
        _window.WindowController = this;
        Host.LoadOutlets(this, _window, _window);
    }
}

/// <summary>
/// Loads its "nib" on first access to View: creates the view and one object per [Outlet] property, calls
/// AwakeFromNib on the outlets and the controller, then ViewDidLoad.
/// </summary>
public class NSViewController : NSResponder
{
    private NSView _view;
    private bool _loaded;

    public NSViewController() => Host.Track(this);

    public NSViewController(string nibNameOrNull, NSBundle nibBundleOrNull) : this()
    {
        NibName = nibNameOrNull;
        NibBundle = nibBundleOrNull;
    }

    public NSViewController(NSCoder coder) : base(coder) => Host.Track(this);
    protected NSViewController(NSObjectFlag t) : base(t) => Host.Track(this);
    protected internal NSViewController(NativeHandle handle) : base(handle) => Host.Track(this);

    public string NibName { get; }
    public NSBundle NibBundle { get; }
    public bool IsViewLoaded => _loaded;

    public NSView View
    {
        get
        {
            if (!_loaded)
            {
                _loaded = true;
                _view = new NSView(new CGRect(0, 0, 320, 240));
                Host.LoadOutlets(this, null, _view);
                ViewDidLoad();
            }

            return _view;
        }
        set
        {
            _loaded = true;
            _view = value;
        }
    }

    public virtual void ViewDidLoad() { }
    public virtual void ViewWillAppear() { }
    public virtual void ViewWillDisappear() { }
}
