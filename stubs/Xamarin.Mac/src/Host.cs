// Stand-in for Xamarin.Mac (the macOS UI host, which cannot run here): the host behind AppKit — run loop, nib loading, output lines and standard-input commands.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using Foundation;
using ObjCRuntime;

namespace AppKit;

/// <summary>
/// Stands in for the screen, mouse and keyboard. Output: lines `appkit: ...` on standard output. Input: one
/// command per line on standard input, run on the main queue, each answered by `appkit: done &lt;line&gt;`
/// (after `appkit: error &lt;message&gt;` when it fails):
///   windows | statusitem | click &lt;Controller&gt; &lt;selector or outlet&gt; | type &lt;Controller&gt; &lt;Outlet&gt; &lt;text...&gt;
///   | select &lt;Controller&gt; &lt;Outlet&gt; &lt;index&gt; | panel &lt;path&gt; | panel cancel
/// </summary>
internal static class Host
{
    private const int MaxDepth = 3;
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    private static readonly object Gate = new();
    private static readonly object OutputGate = new();
    private static readonly List<WeakReference<NSResponder>> Controllers = new();
    private static readonly List<NSWindow> VisibleWindows = new();
    private static readonly List<NSPopover> ShownPopovers = new();
    private static readonly List<NSStatusItem> StatusItems = new();
    private static readonly List<Func<string>> Announcements = new();
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> PropertyCache = new();
    private static (NSSavePanel Panel, NSSavePanelComplete Callback)? _savePanel;

    // ---- application ----

    public static void Run(string[] args)
    {
        MainQueue.Start();
        var delegateType = FindDelegateType();
        if (delegateType is null)
        {
            Console.Error.WriteLine("appkit: no NSApplicationDelegate subclass has [Register(\"AppDelegate\")]");
        }
        else
        {
            // Unlike AppKit, where the application delegate comes from the main nib or storyboard
            // or is set in code, here it is created by reflection from the first non-abstract
            // NSApplicationDelegate subclass registered as AppDelegate. DidFinishLaunching then
            // gets a notification whose Object is null rather than the application.
            var appDelegate = (NSApplicationDelegate)Activator.CreateInstance(delegateType, nonPublic: true);
            NSApplication.SharedApplication.Delegate = appDelegate;
            try { appDelegate.DidFinishLaunching(new NSNotification()); }
            catch (Exception e) { Console.Error.WriteLine($"appkit: exception in DidFinishLaunching: {e}"); }
        }

        new Thread(ReadCommands) { IsBackground = true, Name = "appkit standard input" }.Start();
        MainQueue.Serve(() => false);
    }

    public static void RequestTermination() => MainQueue.Post(() =>
    {
        try { NSApplication.SharedApplication.Delegate?.WillTerminate(new NSNotification()); }
        catch (Exception e) { Console.Error.WriteLine($"appkit: exception in WillTerminate: {e}"); }
        FlushAnnouncements();
        Console.Out.Flush();
        Environment.Exit(0);
    });

    private static Type FindDelegateType() =>
        new[] { Assembly.GetEntryAssembly() }.Concat(UiAssemblies()).Where(a => a is not null).Distinct()
            .SelectMany(LoadableTypes)
            .FirstOrDefault(t => typeof(NSApplicationDelegate).IsAssignableFrom(t) && !t.IsAbstract && RegisteredName(t) == "AppDelegate");

    private static void ReadCommands()
    {
        try
        {
            string line;
            while ((line = Console.In.ReadLine()) is not null)
            {
                var command = line.TrimEnd('\r');
                if (command.Trim().Length > 0)
                    MainQueue.Post(() => Execute(command));
            }
        }
        catch (IOException e)
        {
            Console.Error.WriteLine($"appkit: standard input failed: {e.Message}");
        }
    }

    // ---- registry ----

    public static void Track(NSResponder controller)
    {
        lock (Gate)
            Controllers.Add(new WeakReference<NSResponder>(controller));
    }

    public static void AddStatusItem(NSStatusItem item)
    {
        lock (Gate)
            StatusItems.Add(item);
    }

    /// <summary>The most recent live instance of the class that is on screen, else the most recently created one.</summary>
    private static NSResponder Find(string className)
    {
        List<NSResponder> live;
        lock (Gate)
        {
            Controllers.RemoveAll(w => !w.TryGetTarget(out _));
            live = Controllers.Select(w => w.TryGetTarget(out var c) ? c : null)
                .Where(c => c is not null && (c.GetType().Name == className || RegisteredName(c.GetType()) == className))
                .ToList();
        }

        return live.LastOrDefault(IsOnScreen) ?? live.LastOrDefault()
            ?? throw new InvalidOperationException($"no {className} has been created");
    }

    private static bool IsOnScreen(NSResponder controller) => controller switch
    {
        NSWindowController c => c.LoadedWindow?.IsVisible == true,
        NSViewController c => Snapshot(ShownPopovers).Any(p => p.ContentViewController == c),
        _ => false,
    };

    // ---- nib loading ----

    public static string NibNameOf(NSObject owner) => RegisteredName(owner.GetType()) ?? owner.GetType().Name;

    public static NSWindow CreateWindow(string nibName)
    {
        var type = UiAssemblies().SelectMany(LoadableTypes)
            .FirstOrDefault(t => typeof(NSWindow).IsAssignableFrom(t) && !t.IsAbstract && RegisteredName(t) == nibName);
        return type is null ? new NSWindow() : (NSWindow)Create(type);
    }

    /// <summary>Fills each empty [Outlet] property with a new object, then calls AwakeFromNib on the outlets, the top-level object and the owner.</summary>
    public static void LoadOutlets(NSObject owner, NSWindow window, NSObject topLevel)
    {
        var outlets = new List<NSObject>();
        // Unlike AppKit, whose nib loading connects each outlet to an object archived in the nib
        // with its saved settings, here each outlet that is still null gets a newly constructed
        // object, outlets already set are kept, and new views get this window as their Window.
        foreach (var property in Properties(owner.GetType()).Where(p => p.IsDefined(typeof(OutletAttribute)) && p.CanWrite))
        {
            if (property.GetValue(owner) is not null)
                continue;
            var outlet = (NSObject)Create(property.PropertyType);
            if (outlet is NSView view)
                view.Window = window;
            property.SetValue(owner, outlet);
            outlets.Add(outlet);
        }

        foreach (var outlet in outlets)
            outlet.AwakeFromNib();
        topLevel?.AwakeFromNib();
        owner.AwakeFromNib();
    }

    /// <summary>Creates an object the way a nib (or a click's sender) would: (), else (NSCoder), (NativeHandle), (IntPtr).</summary>
    public static object Create(Type type)
    {
        (Type Parameter, Func<object> Argument)[] ways =
        {
            (null, null), (typeof(NSCoder), () => new NSCoder()), (typeof(NativeHandle), () => NativeHandle.Zero), (typeof(IntPtr), () => IntPtr.Zero),
        };
        foreach (var (parameter, argument) in ways)
        {
            var parameters = parameter is null ? Type.EmptyTypes : new[] { parameter };
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, parameters) is not { } constructor)
                continue;
            try
            {
                // AppKit creates nib objects through initWithCoder: from archived data. Here the
                // NSCoder form, when it is the one chosen, gets a new coder that holds nothing,
                // and the handle forms get a zero handle rather than a native object.
                return constructor.Invoke(parameter is null ? null : new[] { argument() });
            }
            catch (TargetInvocationException e) when (e.InnerException is not null)
            {
                ExceptionDispatchInfo.Throw(e.InnerException);
            }
        }

        throw new MissingMethodException($"{type.Name} has no constructor that a nib could use");
    }

    // ---- windows, popovers, panels ----

    public static void WindowShown(NSWindow window)
    {
        if (window is NSSavePanel)
            return;
        lock (Gate)
            VisibleWindows.Add(window);
        foreach (var popover in Snapshot(ShownPopovers).Where(p => p.Behavior == NSPopoverBehavior.Transient))
            popover.Close();
        Announce(() => "window opened " + Describe(OwnerOf(window)));
    }

    public static void WindowHidden(NSWindow window)
    {
        if (window is NSSavePanel)
            return;
        lock (Gate)
            VisibleWindows.Remove(window);
        Print("window closed " + OwnerOf(window).GetType().Name);
    }

    public static void PopoverShown(NSPopover popover)
    {
        lock (Gate)
            ShownPopovers.Add(popover);
        Announce(() => "popover opened " + Describe(popover.ContentViewController));
    }

    public static void PopoverClosed(NSPopover popover)
    {
        lock (Gate)
            ShownPopovers.Remove(popover);
        Print("popover closed " + popover.ContentViewController?.GetType().Name);
    }

    public static void BeginSavePanel(NSSavePanel panel, NSSavePanelComplete callback)
    {
        _savePanel = (panel, callback);
        panel.MakeKeyAndOrderFront(null);
        Print("panel NSSavePanel " + OneLine(panel.NameFieldStringValue));
    }

    /// <summary>Prints `open &lt;target&gt;` and starts `xdg-open &lt;target&gt;` (the browser/opener stand-in on PATH).</summary>
    public static bool Open(string target)
    {
        Print("open " + OneLine(target));
        if (string.IsNullOrEmpty(target))
            return false;
        try
        {
            var start = new ProcessStartInfo("xdg-open") { UseShellExecute = false, RedirectStandardInput = true };
            start.ArgumentList.Add(target);
            using var process = Process.Start(start);
            process?.StandardInput.Close(); // the opener must not read the agent's command lines
            return process is not null;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"appkit: cannot start xdg-open: {e.Message}");
            return false;
        }
    }

    private static NSObject OwnerOf(NSWindow window) => (NSObject)window.WindowController ?? window;

    // ---- output ----

    /// <summary>Writes `appkit: &lt;text&gt;` (after any pending window/popover announcements) and flushes.</summary>
    public static void Print(string text)
    {
        if (!MainQueue.IsRunning || MainQueue.IsMainThread)
            FlushAnnouncements();
        Write(text);
    }

    /// <summary>
    /// Opened lines wait until the current main-queue work is done (or the next line is printed), so that they
    /// show the state after the caller's ShowWindow override has finished.
    /// </summary>
    private static void Announce(Func<string> line)
    {
        if (!MainQueue.IsRunning)
        {
            Write(line());
            return;
        }

        lock (Gate)
            Announcements.Add(line);
        if (!MainQueue.IsMainThread)
            MainQueue.Post(() => { });
    }

    public static void FlushAnnouncements()
    {
        while (true)
        {
            Func<string> next;
            lock (Gate)
            {
                if (Announcements.Count == 0)
                    return;
                next = Announcements[0];
                Announcements.RemoveAt(0);
            }

            string line;
            try { line = next(); }
            catch (Exception e) { line = $"error while describing a window: {OneLine(e.Message)}"; }
            Write(line);
        }
    }

    private static void Write(string text)
    {
        lock (OutputGate)
        {
            Console.Out.WriteLine("appkit: " + text);
            Console.Out.Flush();
        }
    }

    public static string OneLine(string text) => (text ?? string.Empty).Replace("\r", "\\r").Replace("\n", "\\n");

    /// <summary>Class name, then Key=value for each [Export] property (recursing into exported objects) and for the text, table and combo-box outlets.</summary>
    public static string Describe(NSObject owner)
    {
        if (owner is null)
            return "null";
        var parts = new List<string> { owner.GetType().Name };
        AppendExports(parts, owner, string.Empty, 1, new HashSet<object>(ReferenceEqualityComparer.Instance) { owner });
        foreach (var property in Properties(owner.GetType()).Where(p => p.IsDefined(typeof(OutletAttribute))))
        {
            var name = property.Name;
            switch (Read(property, owner))
            {
                case NSComboBox combo:
                    parts.Add($"{name}.StringValue={Quote(combo.StringValue)}");
                    parts.Add($"{name}.Items={List(Enumerable.Range(0, (int)combo.Count).Select(i => combo.GetItemObject(i)?.ToString()))}");
                    parts.Add($"{name}.SelectedIndex={combo.SelectedIndex}");
                    break;
                case NSTextField field:
                    parts.Add($"{name}.StringValue={Quote(field.StringValue)}");
                    break;
                case NSTableView table:
                    parts.Add($"{name}.SelectedRow={table.SelectedRow}");
                    parts.Add($"{name}.Rows={List(TableRows(table))}");
                    break;
            }
        }

        return string.Join(" ", parts);
    }

    private static void AppendExports(List<string> parts, object target, string prefix, int depth, HashSet<object> seen)
    {
        foreach (var property in Properties(target.GetType()))
        {
            var export = property.GetCustomAttribute<ExportAttribute>();
            if (export is not null && property.GetMethod is not null && property.GetIndexParameters().Length == 0)
                AppendValue(parts, prefix + (export.Selector ?? property.Name), Read(property, target), depth, seen);
        }
    }

    /// <summary>An object with [Export]s is expanded; a "Model" without them lists its plain public values.</summary>
    private static void AppendValue(List<string> parts, string key, object value, int depth, HashSet<object> seen)
    {
        if (value is not (null or ReadError) && !IsScalar(value.GetType()) && depth < MaxDepth && seen.Add(value))
        {
            if (Properties(value.GetType()).Any(p => p.IsDefined(typeof(ExportAttribute))))
            {
                AppendExports(parts, value, key + ".", depth + 1, seen);
                return;
            }

            if (key == "Model" || key.EndsWith(".Model", StringComparison.Ordinal))
            {
                foreach (var property in value.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (property.GetMethod is null || property.GetIndexParameters().Length > 0)
                        continue;
                    if (IsScalar(property.PropertyType))
                        parts.Add($"{key}.{property.Name}={Format(Read(property, value))}");
                    else if (property.Name == "Model")
                        AppendValue(parts, key + ".Model", Read(property, value), depth + 1, seen);
                }

                return;
            }
        }

        parts.Add(key + "=" + Format(value));
    }

    private static List<string> TableRows(NSTableView table)
    {
        var rows = new List<string>();
        var count = table.DataSource?.GetRowCount(table) ?? 0;
        for (nint row = 0; row < count; row++)
        {
            // AppKit passes the table's own column to GetViewForItem; here each row gets a newly
            // created NSTableColumn instead.
            try { rows.Add(string.Join(" | ", Texts(table.Delegate?.GetViewForItem(table, new NSTableColumn(), row)))); }
            catch (Exception e) { rows.Add($"<error {e.GetType().Name}>"); }
        }

        return rows;
    }

    private static IEnumerable<string> Texts(NSView view)
    {
        if (view is null)
            yield break;
        if (view is NSControl control && control.StringValue.Length > 0)
            yield return control.StringValue;
        foreach (var text in view.Subviews.SelectMany(Texts))
            yield return text;
    }

    public static string Format(object value) => value switch
    {
        null => "null",
        ReadError error => $"<error {error.Exception.GetType().Name}>",
        string text => Quote(text),
        NSString text => Quote(text.ToString()),
        char c => Quote(c.ToString()),
        bool b => b ? "true" : "false",
        Enum e => e.ToString().Replace(", ", "|"),
        DateTime time => Quote(time.ToString("o", CultureInfo.InvariantCulture)),
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        NSImage image => $"<{image}>",
        _ => $"<{value.GetType().Name}>",
    };

    /// <summary>JSON string syntax.</summary>
    private static string Quote(string text)
    {
        var builder = new StringBuilder("\"");
        foreach (var c in text ?? string.Empty)
        {
            builder.Append(c switch
            {
                '"' => "\\\"",
                '\\' => "\\\\",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                < ' ' => $"\\u{(int)c:x4}",
                _ => c.ToString(),
            });
        }

        return builder.Append('"').ToString();
    }

    private static string List(IEnumerable<string> items) => "[" + string.Join(",", items.Select(i => i is null ? "null" : Quote(i))) + "]";

    private static bool IsScalar(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(NFloat)
            || type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(NSString);
    }

    private sealed record ReadError(Exception Exception);

    private static object Read(PropertyInfo property, object target)
    {
        try { return property.GetValue(target); }
        catch (TargetInvocationException e) { return new ReadError(e.InnerException ?? e); }
    }

    // ---- input commands ----

    private static void Execute(string line)
    {
        try
        {
            RunCommand(line);
        }
        catch (Exception e)
        {
            if (e is TargetInvocationException { InnerException: { } inner })
                e = inner;
            Print("error " + OneLine(e.Message));
        }

        Print("done " + line);
    }

    private static void RunCommand(string line)
    {
        var rest = line;
        switch (NextWord(ref rest, "command"))
        {
            case "windows":
                foreach (var window in Snapshot(VisibleWindows))
                    Print("window " + Describe(OwnerOf(window)));
                foreach (var popover in Snapshot(ShownPopovers))
                    Print("popover " + Describe(popover.ContentViewController));
                break;
            case "statusitem":
                var item = Snapshot(StatusItems).LastOrDefault() ?? throw new InvalidOperationException("no status item has been created");
                item.Button.PerformClick(item.Button);
                break;
            case "click":
                Click(Find(NextWord(ref rest, "controller class")), NextWord(ref rest, "selector"));
                break;
            case "type":
                var target = Find(NextWord(ref rest, "controller class"));
                var outletName = NextWord(ref rest, "outlet");
                var field = Outlet(target, outletName) as NSTextField ?? throw new InvalidOperationException($"outlet {outletName} is not a text field");
                // AppKit reports a change for each edit while the user types; here the whole rest
                // of the command line replaces the text at once, and a single change is raised.
                field.StringValue = rest;
                field.RaiseChanged();
                break;
            case "select":
                Select(Find(NextWord(ref rest, "controller class")), NextWord(ref rest, "outlet"), NextWord(ref rest, "index"));
                break;
            case "panel":
                AnswerSavePanel(rest.Trim());
                break;
            case "close":
                var owner = Find(NextWord(ref rest, "controller class")) as NSWindowController ?? throw new InvalidOperationException("only a window controller's window can be closed");
                owner.Window.Close();
                break;
            default:
                throw new InvalidOperationException($"unknown command: {line}");
        }
    }

    /// <summary>Takes the next space-separated word; afterwards <paramref name="rest"/> starts just after its single separating space.</summary>
    private static string NextWord(ref string rest, string what)
    {
        rest = rest.TrimStart(' ');
        var end = rest.IndexOf(' ');
        var word = end < 0 ? rest : rest[..end];
        rest = end < 0 ? string.Empty : rest[(end + 1)..];
        return word.Length > 0 ? word : throw new ArgumentException($"missing {what}");
    }

    /// <summary>Calls the [Action] method with that selector (with or without the colon), passing a new sender; for an outlet name, sends it MouseDown.</summary>
    private static void Click(NSObject target, string selector)
    {
        var method = Hierarchy(target.GetType()).SelectMany(t => t.GetMethods(Members))
            .FirstOrDefault(m => m.GetCustomAttribute<ActionAttribute>() is { } a && (a.Selector == selector || a.Selector.TrimEnd(':') == selector));
        if (method is not null)
        {
            // AppKit passes the control that sent the action; here each parameter gets a newly
            // created object of its declared type, so the sender is never the outlet object
            // itself.
            var arguments = method.GetParameters().Select(p => Create(p.ParameterType)).ToArray();
            try { method.Invoke(target, arguments); }
            catch (TargetInvocationException e) when (e.InnerException is not null) { ExceptionDispatchInfo.Throw(e.InnerException); }
            return;
        }

        if (Properties(target.GetType()).Any(p => p.Name == selector && p.IsDefined(typeof(OutletAttribute))))
        {
            var control = Outlet(target, selector) as NSResponder ?? throw new InvalidOperationException($"outlet {selector} cannot be clicked");
            control.MouseDown(new NSEvent());
            return;
        }

        throw new InvalidOperationException($"{target.GetType().Name} has no action or outlet {selector}");
    }

    private static void Select(NSObject target, string outletName, string indexText)
    {
        if (!long.TryParse(indexText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            throw new ArgumentException($"not an index: {indexText}");
        var index = (nint)parsed;
        switch (Outlet(target, outletName))
        {
            case NSTableView table:
                var rows = table.RowCount;
                if (index < 0 || index >= rows)
                    throw new InvalidOperationException($"row {index} is out of range ({rows} rows)");
                if (table.Delegate?.ShouldSelectRow(table, index) == false)
                    throw new InvalidOperationException($"the table delegate refused row {index}");
                table.SelectRow(index, false);
                table.Delegate?.SelectionDidChange(new NSNotification { Object = table });
                break;
            case NSComboBox combo:
                combo.SelectItem(index);
                break;
            default:
                throw new InvalidOperationException($"outlet {outletName} is not a table view or combo box");
        }
    }

    private static void AnswerSavePanel(string answer)
    {
        if (answer.Length == 0)
            throw new ArgumentException("usage: panel <path> | panel cancel");
        var (panel, callback) = _savePanel ?? throw new InvalidOperationException("no save panel is waiting");
        _savePanel = null;
        var saved = answer != "cancel";
        if (saved)
            panel.Url = new NSUrl(new Uri(Path.GetFullPath(answer)).AbsoluteUri);
        panel.Close();
        callback?.Invoke(saved ? 1 : 0);
    }

    private static object Outlet(NSObject target, string name)
    {
        var property = Properties(target.GetType()).FirstOrDefault(p => p.Name == name && p.IsDefined(typeof(OutletAttribute)))
            ?? throw new InvalidOperationException($"{target.GetType().Name} has no outlet {name}");
        return property.GetValue(target) ?? throw new InvalidOperationException($"outlet {name} is not loaded (the window or view was never shown)");
    }

    // ---- reflection ----

    private static IEnumerable<Type> Hierarchy(Type type)
    {
        for (; type is not null && type != typeof(NSObject); type = type.BaseType)
            yield return type;
    }

    /// <summary>Instance properties of the type and its bases (private ones included), most derived first.</summary>
    private static PropertyInfo[] Properties(Type type) => PropertyCache.GetOrAdd(type, t =>
        Hierarchy(t).SelectMany(h => h.GetProperties(Members)).GroupBy(p => p.Name).Select(g => g.First()).ToArray());

    private static string RegisteredName(Type type) => type.GetCustomAttribute<RegisterAttribute>(false)?.Name;

    /// <summary>This assembly and the loaded assemblies that reference it.</summary>
    private static IEnumerable<Assembly> UiAssemblies()
    {
        var self = typeof(Host).Assembly;
        return AppDomain.CurrentDomain.GetAssemblies().Where(a => a == self || a.GetReferencedAssemblies().Any(r => r.Name == self.GetName().Name));
    }

    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t is not null); }
    }

    private static List<T> Snapshot<T>(List<T> list)
    {
        lock (Gate)
            return list.ToList();
    }
}
