using System;
using System.Reflection;

namespace FennoNo.RogerClient.Application.Shared.Settings;

public static class DesktopClientVersion
{
    public const string StaticVersion = "2.0.0";

    private static string _version;

    /// <summary>
    /// Version in string, in format 'x.y.z.n'.
    /// </summary>
    public static string Version => _version ??= GetExecutionAssemblyInfo()?.ToString(4) ?? StaticVersion;

    /// <summary>
    /// Version in system version format.
    /// </summary>
    public static Version AssemblyVersion => GetExecutionAssemblyInfo();

    private static Version GetExecutionAssemblyInfo()
    {
        return Assembly.GetEntryAssembly()?.GetName()?.Version;
    }
}
