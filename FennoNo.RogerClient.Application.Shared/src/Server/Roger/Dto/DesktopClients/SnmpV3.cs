/*
 * Groups the authentication and privacy settings used with SnmpV3.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClients;

public class SnmpV3
{
    public Authentication Authentication { get; set; }

    public Privacy Privacy { get; set; }
}
