using System;

namespace FennoNo.RogerClient.Startups.Utils.Mac.SystemApi;

public static class Utils
{
    /// <summary>
    /// The user's application data folder (Application Support on macOS).
    /// </summary>
    public static string GetUserDataFolder()
    {
        return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
    }
}
