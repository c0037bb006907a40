/*
 * Printer profile: nullable id, Snmp and job release settings, a hash string and a default flag.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClients;

public class PrinterProfile
{
    public int? PrinterProfileId { get; set; }

    public Snmp Snmp { get; set; }

    public JobRelease JobRelease { get; set; }

    public string Hash { get; set; }

    public bool IsDefault { get; set; }
}
