/*
 * Imports SMLoginItemSetEnabled from macOS ServiceManagement to turn a login item on or off.
 */
using System;
using System.Runtime.InteropServices;

namespace FennoNo.RogerClient.Startups.Utils.Mac.SystemApi;

internal static class ServiceManagementFramework
{
    #region Methods

    /// <summary>
    /// identifier is a native CFString pointer, and the bool result reports whether the change
    /// succeeded.
    /// </summary>
    [DllImport(@"/System/Library/Frameworks/ServiceManagement.framework/ServiceManagement", EntryPoint = "SMLoginItemSetEnabled")]
    public static extern bool SMLoginItemSetEnabled(IntPtr identifier, bool enabled);

    #endregion
}
