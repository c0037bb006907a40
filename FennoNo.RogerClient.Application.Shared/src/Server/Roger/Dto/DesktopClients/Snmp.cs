/*
 * Snmp settings: a version string, a port and a SnmpV3 settings block.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClients;

public class Snmp
{
    public string SnmpVersion { get; set; }

    public int Port { get; set; }

    public SnmpV3 SnmpV3 { get; set; }
}
