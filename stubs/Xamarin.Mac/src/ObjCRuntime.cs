// Stand-in for Xamarin.Mac (the macOS UI host, which cannot run here): ObjCRuntime's NativeHandle, and the main-thread queue.
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace ObjCRuntime;

/// <summary>Handle of a native object. Here it is only a number, convertible to and from IntPtr.</summary>
public readonly struct NativeHandle : IEquatable<NativeHandle>
{
    public static readonly NativeHandle Zero = default;
    private readonly IntPtr _handle;

    public NativeHandle(IntPtr handle) => _handle = handle;

    public IntPtr Handle => _handle;

    public static implicit operator IntPtr(NativeHandle value) => value._handle;
    public static implicit operator NativeHandle(IntPtr value) => new(value);
    public bool Equals(NativeHandle other) => _handle == other._handle;
    public override bool Equals(object obj) => obj is NativeHandle other && Equals(other);
    public override int GetHashCode() => _handle.GetHashCode();
    public override string ToString() => "0x" + _handle.ToString("x");
}

/// <summary>
/// The main thread's work queue. NSApplication.Main makes its thread the main thread and serves the queue;
/// InvokeOnMainThread and BeginInvokeOnMainThread feed it.
/// </summary>
internal static class MainQueue
{
    private static readonly BlockingCollection<Action> Queue = new();
    private static Thread _mainThread;

    /// <summary>True once NSApplication.Main has started; before that, Invoke runs work inline.</summary>
    public static bool IsRunning => _mainThread is not null;
    public static bool IsMainThread => Thread.CurrentThread == _mainThread;

    public static void Start() => _mainThread = Thread.CurrentThread;
    public static void Post(Action work) => Queue.Add(work);

    /// <summary>Runs the work on the main thread and waits for it; its exception is printed and rethrown here.</summary>
    public static void Invoke(Action work)
    {
        if (!IsRunning || IsMainThread)
        {
            work();
            return;
        }

        Exception error = null;
        var done = new ManualResetEventSlim();
        Post(() =>
        {
            try { work(); }
            catch (Exception e) { error = e; }
            finally { done.Set(); }
        });
        done.Wait();
        if (error is not null)
        {
            Console.Error.WriteLine($"appkit: exception on the main thread: {error}");
            ExceptionDispatchInfo.Throw(error);
        }
    }

    /// <summary>Runs queued work on the calling thread until <paramref name="stop"/> is true (checked between items).</summary>
    public static void Serve(Func<bool> stop)
    {
        while (true)
        {
            AppKit.Host.FlushAnnouncements();
            if (stop())
                return;
            var work = Queue.Take();
            try { work(); }
            catch (Exception e) { Console.Error.WriteLine($"appkit: exception on the main thread: {e}"); }
        }
    }
}
