/*
 * Binds the macOS SystemConfiguration dynamic store through P/Invoke, enabling reads of the
 * current console user and notifications when that key changes. A store is created with a
 * callback, its watched keys are set, and a run-loop source made from it lets the callback fire.
 */
using System;
using System.Runtime.InteropServices;

namespace FennoNo.RogerClient.Startups.Utils.Mac.SystemApi;

public static class SystemConfigurationFramework
{
    #region Constants

    private const string SystemConfigurationLib = @"/System/Library/Frameworks/SystemConfiguration.framework/SystemConfiguration";

    #endregion

    #region Delegates

    /// <summary>
    /// The delegate passed to SCDynamicStoreCreate must stay referenced for the life of the store,
    /// or the garbage collector may free it while native code still calls it.
    /// </summary>
    internal delegate void OnStateChanged(IntPtr store, IntPtr changedKeys, IntPtr info);

    #endregion

    #region Methods

    /// <summary>
    /// Returns the console user name as a CFString, with uid and gid in the out parameters; as a
    /// Copy function, the caller owns the result and must release it.
    /// </summary>
    [DllImport(SystemConfigurationLib, EntryPoint = "SCDynamicStoreCopyConsoleUser")]
    internal static extern IntPtr SCDynamicStoreCopyConsoleUser(IntPtr store, out int uid_t, out int gid);

    [DllImport(SystemConfigurationLib, EntryPoint = "SCDynamicStoreCreate")]
    internal static extern IntPtr SCDynamicStoreCreate(
        IntPtr allocatorRef,
        IntPtr name,
        OnStateChanged callback,
        IntPtr context
    );

    [DllImport(SystemConfigurationLib, EntryPoint = "SCDynamicStoreKeyCreateConsoleUser")]
    internal static extern IntPtr SCDynamicStoreKeyCreateConsoleUser(IntPtr allocatorRef);

    /// <summary>
    /// order sets this source's priority among the run loop's sources.
    /// </summary>
    [DllImport(SystemConfigurationLib, EntryPoint = "SCDynamicStoreCreateRunLoopSource")]
    internal static extern IntPtr SCDynamicStoreCreateRunLoopSource(IntPtr allocatorRef, IntPtr store, int order);

    /// <summary>
    /// keys and patterns are CFArray pointers of key names and regular expressions to watch.
    /// </summary>
    [DllImport(SystemConfigurationLib, EntryPoint = "SCDynamicStoreSetNotificationKeys")]
    internal static extern bool SCDynamicStoreSetNotificationKeys(IntPtr store, IntPtr keys, IntPtr patterns);

    #endregion
}
