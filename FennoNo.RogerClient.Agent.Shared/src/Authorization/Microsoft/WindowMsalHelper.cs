/*
 * Gets the console window of the current process and returns the root of its parent and owner
 * chain on Windows, or zero on other platforms.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace FennoNo.RogerClient.Agent.Shared.Authorization.Microsoft;

[SupportedOSPlatform("windows")]
public static class WindowMsalHelper {
    /// <summary>
    /// Values are passed straight to GetAncestor, so they must keep the Win32 numbering.
    /// </summary>
    private enum GetAncestorFlags {
        GetParent = 1,
        GetRoot = 2,
        GetRootOwner = 3
    }

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern nint GetAncestor(nint hwnd, GetAncestorFlags flags);

    [DllImport("kernel32.dll")]
    private static extern nint GetConsoleWindow();

    public static nint GetConsoleOrTerminalWindow() {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
            // cannot use windows methods if is MAC or Linux
            return IntPtr.Zero;
        }

        var handle = GetConsoleWindow();

        // Walks the console window's parent and owner chain, so the handle returned is the top of
        // that chain and not the console window itself.
        return GetAncestor(handle, GetAncestorFlags.GetRootOwner);
    }
}
