/*
 * Builds the description of this machine that is sent to the server: app id, client version, host
 * name, IP addresses, platform and OS version. The two static helpers can also be called without
 * an instance.
 */
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClients;

namespace FennoNo.RogerClient.Application.Shared.Services
{
    public class ApplicationInfo : IApplicationInfo
    {
        private readonly IDesktopClientAppIdProvider _appIdProvider;

        public ApplicationInfo(IDesktopClientAppIdProvider appIdProvider)
        {
            _appIdProvider = appIdProvider;
        }

        /// <summary>
        /// Checks Windows, then Linux, then macOS, and the first match wins; any other OS gives
        /// Unknown.
        /// </summary>
        public static Platform GetPlatform()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Platform.Windows;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return Platform.Linux;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return Platform.macOS;
            }
            else
            {
                return Platform.Unknown;
            }
        }

        public static string GetOSVersion()
        {
            var version = System.Environment.OSVersion.Version;
            // Joins the four version parts with dots, so version 10.0.19045.0 becomes
            // "10.0.19045.0".
            return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        }

        public async Task<RogerDesktopClientSetInfoInput> GetAsync()
        {
            var host = System.Net.Dns.GetHostName();
            // Resolves the machine's own host name through DNS, and every returned address is sent
            // as text. A failed lookup throws, and the exception propagates out of GetAsync.
            var ipAddresses = (await Dns.GetHostAddressesAsync(host)).Select(x => x.ToString()).ToArray();
            var platform = GetPlatform();
            var osVersion = GetOSVersion();

            // HostNames always holds exactly one entry, the local host name.
            return new RogerDesktopClientSetInfoInput
            {
                DesktopClientGuid = _appIdProvider.AppId.ToString(),
                Version = Settings.DesktopClientVersion.Version,
                HostNames = new[] { host },
                IpAddresses = ipAddresses,
                Platform = platform,
                OSVersion = osVersion
            };
        }
    }
}
