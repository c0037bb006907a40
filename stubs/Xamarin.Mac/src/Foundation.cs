// Stand-in for Xamarin.Mac (the macOS UI host, which cannot run here): Foundation's NSObject, value types and binding attributes.
using System.Collections;
using AppKit;
using ObjCRuntime;

namespace Foundation;

/// <summary>Names a class for the Objective-C side; the nib loader finds window classes and the app delegate by it.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class RegisterAttribute : Attribute
{
    public RegisterAttribute(string name) => Name = name;

    public string Name { get; }
}

/// <summary>A key-value-coded property (or selector); the host prints exported properties.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Constructor)]
public sealed class ExportAttribute : Attribute
{
    public ExportAttribute(string selector) => Selector = selector;

    public string Selector { get; }
}

/// <summary>A property that loading the nib fills with a new control.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class OutletAttribute : Attribute
{
}

/// <summary>A method that a control of the nib calls; the `click` input command calls it.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class ActionAttribute : Attribute
{
    public ActionAttribute(string selector) => Selector = selector;

    public string Selector { get; }
}

public sealed class NSObjectFlag
{
    public static readonly NSObjectFlag Empty = new();

    private NSObjectFlag() { }
}

public class NSObject : IDisposable
{
    public NSObject() { }
    protected NSObject(NSObjectFlag x) { }
    protected internal NSObject(NativeHandle handle) { }

    public virtual void AwakeFromNib() { }

    /// <summary>Key-value observing notice; nothing observes here.</summary>
    public void WillChangeValue(string forKey) { }

    /// <summary>Key-value observing notice; nothing observes here.</summary>
    public void DidChangeValue(string forKey) { }

    /// <summary>Runs inline on the main thread (or before the main loop exists); otherwise waits for the main queue to run it.</summary>
    public void InvokeOnMainThread(Action action) => MainQueue.Invoke(action);
    public void BeginInvokeOnMainThread(Action action) => MainQueue.Post(action);
    public virtual NSObject Copy() => (NSObject)MemberwiseClone();

    public static NSObject FromObject(object obj) => obj switch
    {
        null => null,
        NSObject nsObject => nsObject,
        string text => new NSString(text),
        _ => throw new ArgumentException($"{obj.GetType().Name} has no NSObject form here", nameof(obj)),
    };

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) { }
}

public class NSCoder : NSObject
{
}

public class NSNotification : NSObject
{
    public NSObject Object { get; set; }
}

public class NSString : NSObject
{
    private readonly string _value;

    public NSString(string str) => _value = str ?? throw new ArgumentNullException(nameof(str));

    public nint Length => _value.Length;

    public static implicit operator string(NSString str) => str?._value;
    public override bool Equals(object obj) => obj is NSString other && other._value == _value;
    public override int GetHashCode() => _value.GetHashCode();
    public override string ToString() => _value;
}

public class NSDictionary : NSObject, IEnumerable<KeyValuePair<NSObject, NSObject>>
{
    private protected Dictionary<NSObject, NSObject> Items { get; } = new();

    /// <summary>The value for the key, or null when it is missing.</summary>
    public NSObject this[string key] => Items.TryGetValue(new NSString(key), out var value) ? value : null;

    public IEnumerator<KeyValuePair<NSObject, NSObject>> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class NSMutableDictionary : NSDictionary
{
    /// <summary>Sets the value for the key, replacing an earlier one.</summary>
    public void Add(NSObject key, NSObject value) => Items[key] = value;
}

public class NSData : NSObject
{
    private readonly byte[] _bytes;

    private NSData(byte[] bytes) => _bytes = bytes;

    public nuint Length => (nuint)_bytes.Length;

    public static NSData FromArray(byte[] buffer) => new((byte[])buffer.Clone());
    public byte[] ToArray() => (byte[])_bytes.Clone();
}

public class NSUrl : NSObject
{
    public NSUrl(string urlString) => AbsoluteString = urlString ?? throw new ArgumentNullException(nameof(urlString));

    public string AbsoluteString { get; }

    /// <summary>For a file:// URL the local path; for any other URL the whole string.</summary>
    public string Path => AbsoluteString.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
        ? Uri.UnescapeDataString(AbsoluteString["file://".Length..])
        : AbsoluteString;

    public override string ToString() => AbsoluteString;
}

public class NSBundle : NSObject
{
    private NSBundle() { }

    public static NSBundle MainBundle { get; } = new();

    /// <summary>Empty: there is no Info.plist here.</summary>
    public NSDictionary InfoDictionary { get; } = new();
    /// <summary>The program's folder, which holds Contents/ as a bundle does.</summary>
    public string BundlePath => AppContext.BaseDirectory;
    public string ResourcePath => System.IO.Path.Combine(BundlePath, "Contents", "Resources");
}

public class NSRunLoop : NSObject
{
    private NSRunLoop() { }

    public static NSRunLoop Main { get; } = new();
}

public class NSAttributedString : NSObject
{
    public NSAttributedString(string str, NSStringAttributes attributes = null)
    {
        Value = str ?? string.Empty;
        Attributes = attributes;
    }

    public string Value { get; }
    internal NSStringAttributes Attributes { get; }

    public override string ToString() => Value;
}
