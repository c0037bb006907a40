/*
 * Returns the settings file path for the running OS; other platforms throw
 * PlatformNotSupportedException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace FennoNo.RogerClient.Application.Shared.Helpers;

public static class OptionsConfigurationHelper
{
    public static string GetConfigurationFileNameByOs()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // macOS and Linux share one fixed preferences plist path.
            return "/Library/Preferences/" + "cz.fennono.mrc" + ".plist";
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // BaseDirectory normally ends with a separator, which GetDirectoryName strips, so
            // oem.ini is taken from the application directory itself.
            return System.IO.Path.Combine(Path.GetDirectoryName(AppContext.BaseDirectory), "oem.ini");
        }

        throw new PlatformNotSupportedException(RuntimeInformation.OSDescription);
    }
}
