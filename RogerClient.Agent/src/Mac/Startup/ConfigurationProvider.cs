using Foundation;
using Microsoft.Extensions.Configuration;
using System.Runtime.InteropServices;

namespace RogerClient.Agent.Mac.Startup
{
    static class ConfigurationProvider
    {
        /// <summary>
        /// Lazy builds the configuration once, on first access, and shares it across threads; every
        /// caller sees the same instance.
        /// </summary>
        static private Lazy<IConfiguration> _configurationCache = new Lazy<IConfiguration>(GetConfigurationInternal);

        static public IConfiguration Configuration => _configurationCache.Value;

        static private IConfiguration GetConfigurationInternal()
        {
            // Windows reads environment variables, then oem.ini; on macOS and Linux the bundled JSON,
            // found in the bundle whatever the working directory, is layered under the system
            // preferences list, so plist keys override JSON keys.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return new ConfigurationBuilder()
                    .AddEnvironmentVariables()
                    .AddIniFile("oem.ini")
                    .Build();
            }
            else if(RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return new ConfigurationBuilder()
                    .AddJsonFile("Contents/Resources/appsettings.json", true, true)
                    .Add(new SettingsConfigurationSourceMac())
                    .SetBasePath(NSBundle.MainBundle.BundlePath)
                    .Build();
            }

            // Any platform other than Windows, macOS or Linux fails on the first access to Configuration.
            throw new PlatformNotSupportedException();
        }
    }
}
