/*
 * Job release settings: a protocol name with Ipps settings (port, trust and host name checks) and
 * Raw settings (port only).
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClients;

public class Raw
{
    public int Port { get; set; }
}

public class Ipps
{
    public int Port { get; set; }
    public bool ValidateTrust { get; set; }
    public bool ValidateHostName { get; set; }
}

public class JobRelease
{
    public string Protocol { get; set; }
    public Ipps Ipps { get; set; }
    public Raw Raw { get; set; }
}
