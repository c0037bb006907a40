// Stand-in for Xamarin.Mac (the macOS UI host, which cannot run here): AppKit's application, status bar, popover, alert and enums.
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit;

public delegate void NSSavePanelComplete(nint result);

public class NSApplication : NSResponder
{
    private readonly Stack<ModalSession> _modalSessions = new();

    private NSApplication() { }

    public static NSApplication SharedApplication { get; } = new();
    public NSApplicationDelegate Delegate { get; set; }
    public NSApplicationActivationPolicy ActivationPolicy { get; set; } = NSApplicationActivationPolicy.Regular;

    /// <summary>Nothing to prepare here; kept so that Program reads as on macOS.</summary>
    public static void Init() { }

    /// <summary>
    /// Makes the calling thread the main thread, creates the [Register("AppDelegate")] delegate, calls
    /// DidFinishLaunching, starts reading commands from standard input and serves the main queue until terminated.
    /// </summary>
    public static void Main(string[] args) => Host.Run(args);

    public void ActivateIgnoringOtherApps(bool flag) { }

    public void OrderFrontStandardAboutPanelWithOptions(NSDictionary optionsDictionary) =>
        Host.Print("panel About" + string.Concat(optionsDictionary.Select(item => $" {item.Key}={Host.Format(item.Value)}")));

    /// <summary>Shows the window and keeps serving the main queue until StopModal; returns NSModalResponseStop (-1000).</summary>
    public nint RunModalForWindow(NSWindow theWindow)
    {
        if (MainQueue.IsRunning && !MainQueue.IsMainThread)
        {
            nint response = 0;
            MainQueue.Invoke(() => response = RunModalForWindow(theWindow));
            return response;
        }

        theWindow?.MakeKeyAndOrderFront(this);
        var session = new ModalSession();
        lock (_modalSessions)
            _modalSessions.Push(session);
        try
        {
            MainQueue.Serve(() => session.Stopped);
        }
        finally
        {
            lock (_modalSessions)
                _modalSessions.Pop();
        }

        return -1000;
    }

    public void StopModal()
    {
        lock (_modalSessions)
        {
            if (_modalSessions.Count > 0)
                _modalSessions.Peek().Stopped = true;
        }

        MainQueue.Post(() => { }); // wakes the serving loop so that it sees the stop
    }

    private sealed class ModalSession
    {
        public volatile bool Stopped;
    }
}

public class NSApplicationDelegate : NSObject
{
    public virtual void DidFinishLaunching(NSNotification notification) { }
    public virtual void WillTerminate(NSNotification notification) { }
}

public class NSRunningApplication : NSObject
{
    private NSRunningApplication() { }

    public static NSRunningApplication CurrentApplication { get; } = new();

    /// <summary>Queues termination (WillTerminate, then exit code 0) and returns true.</summary>
    public bool Terminate()
    {
        Host.RequestTermination();
        return true;
    }
}

public class NSWorkspace : NSObject
{
    private NSWorkspace() { }

    public static NSWorkspace SharedWorkspace { get; } = new();

    /// <summary>Prints the URL and hands it to `xdg-open`; true if that started.</summary>
    public bool OpenUrl(NSUrl url) => Host.Open(url.AbsoluteString);

    /// <summary>Prints the path and hands it to `xdg-open`; true if that started.</summary>
    public bool OpenFile(string fullPath) => Host.Open(fullPath);
}

public class NSStatusBar : NSObject
{
    private NSStatusBar() { }

    public static NSStatusBar SystemStatusBar { get; } = new();

    public NSStatusItem CreateStatusItem(NSStatusItemLength length)
    {
        var item = new NSStatusItem();
        Host.AddStatusItem(item);
        return item;
    }
}

/// <summary>The `statusitem` input command clicks the Button of the most recently created item.</summary>
public class NSStatusItem : NSObject
{
    internal NSStatusItem() { }

    public NSStatusBarButton Button { get; } = new();
}

public class NSPopover : NSResponder
{
    public NSPopoverBehavior Behavior { get; set; }
    public NSViewController ContentViewController { get; set; }
    public CGSize ContentSize { get; set; }
    public bool Shown { get; private set; }

    /// <summary>Loads the content controller's view, calls ViewWillAppear and prints `popover opened`.</summary>
    public void Show(CGRect relativeToRect, NSView positioningView, NSRectEdge preferredEdge)
    {
        if (Shown)
            return;
        var controller = ContentViewController ?? throw new InvalidOperationException("The popover has no ContentViewController.");
        _ = controller.View;
        controller.ViewWillAppear();
        Shown = true;
        Host.PopoverShown(this);
    }

    public void Close()
    {
        if (!Shown)
            return;
        ContentViewController?.ViewWillDisappear();
        Shown = false;
        Host.PopoverClosed(this);
    }
}

public class NSAlert : NSObject
{
    private readonly List<NSButton> _buttons = new();

    public NSAlertStyle AlertStyle { get; set; }
    public string MessageText { get; set; } = string.Empty;
    public string InformativeText { get; set; } = string.Empty;
    public NSButton[] Buttons => _buttons.ToArray();

    public NSButton AddButton(string title)
    {
        var button = new NSButton { Title = title };
        _buttons.Add(button);
        return button;
    }

    /// <summary>Prints `alert ...` and answers at once with the first button (1000), as if the user pressed it.</summary>
    public Task<nint> BeginSheetAsync(NSWindow sheetWindow)
    {
        Host.Print($"alert {Host.OneLine(MessageText)} | {Host.OneLine(InformativeText)}");
        return Task.FromResult((nint)1000);
    }
}

public class NSMenuItem : NSObject
{
    public NSMenuItem() { }
    public NSMenuItem(string title) => Title = title;

    public string Title { get; set; } = string.Empty;
}

public enum NSApplicationActivationPolicy : long { Regular = 0, Accessory = 1, Prohibited = 2 }

public enum NSAlertStyle : ulong { Warning = 0, Informational = 1, Critical = 2 }

[Flags]
public enum NSWindowStyle : ulong { Borderless = 0, Titled = 1 << 0, Closable = 1 << 1, Miniaturizable = 1 << 2, Resizable = 1 << 3, FullSizeContentView = 1 << 15 }

public enum NSWindowTitleVisibility : long { Visible = 0, Hidden = 1 }

public enum NSWindowButton : ulong { CloseButton = 0, MiniaturizeButton = 1, ZoomButton = 2, FullScreenButton = 7 }

public enum NSWindowAnimationBehavior : long { Default = 0, None = 2, DocumentWindow = 3, UtilityWindow = 4, AlertPanel = 5 }

public enum NSWindowLevel : long { Normal = 0, Floating = 3 }

public enum NSStatusItemLength { Variable = -1, Square = -2 }

public enum NSPopoverBehavior : long { ApplicationDefined = 0, Transient = 1, Semitransient = 2 }

public enum NSRectEdge : ulong { MinXEdge = 0, MinYEdge = 1, MaxXEdge = 2, MaxYEdge = 3 }

public enum NSBezierPathElement : ulong { MoveTo = 0, LineTo = 1, CurveTo = 2, ClosePath = 3 }

public enum NSUserInterfaceLayoutOrientation : long { Horizontal = 0, Vertical = 1 }

public enum NSLayoutAttribute : long { NoAttribute = 0, Left = 1, Right = 2, Top = 3, Bottom = 4, Leading = 5, Trailing = 6, Width = 7, Height = 8, CenterX = 9, CenterY = 10 }

public enum NSLineBreakMode : ulong { ByWordWrapping = 0, CharWrapping = 1, Clipping = 2, TruncatingHead = 3, TruncatingTail = 4, TruncatingMiddle = 5 }

public enum NSUnderlineStyle : long { None = 0, Single = 1, Thick = 2, Double = 9 }

[Flags]
public enum NSTrackingAreaOptions : ulong { MouseEnteredAndExited = 0x01, MouseMoved = 0x02, CursorUpdate = 0x04, ActiveWhenFirstResponder = 0x10, ActiveInKeyWindow = 0x20, ActiveInActiveApp = 0x40, ActiveAlways = 0x80 }
