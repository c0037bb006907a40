/*
 * Machine description for a desktop client: GUID string, machine, domain and account names, IP
 * addresses, host names, version, platform and OS version.
 */
using System;

namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClients;

public class RogerDesktopClientSetInfoInput
{
    public string DesktopClientGuid { get; set; }

    /// <summary>
    /// The three name defaults are read from Environment each time an instance is built, so they
    /// describe the current process's machine and user.
    /// </summary>
    public string MachineName { get; set; } = Environment.MachineName;

    public string DomainName { get; set; } = Environment.UserDomainName;

    public string AccountName { get; set; } = Environment.UserName;

    public string[] IpAddresses { get; set; }

    public string[] HostNames { get; set; }

    public string Version { get; set; }

    public Platform Platform { get; set; }

    public string OSVersion { get; set; }
}
