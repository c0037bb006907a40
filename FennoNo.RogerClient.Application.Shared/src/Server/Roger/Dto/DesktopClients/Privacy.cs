/*
 * Protocol, password and context strings for the SnmpV3 privacy settings.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClients;

public class Privacy
{
    public string Protocol { get; set; }

    public string Password { get; set; }

    public string Context { get; set; }
}
