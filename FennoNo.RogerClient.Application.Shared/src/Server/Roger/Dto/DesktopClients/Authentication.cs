/*
 * Protocol name with user name and password, used as SnmpV3 authentication settings.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClients;

public class Authentication
{
    public string Protocol { get; set; }

    public string UserName { get; set; }

    public string Password { get; set; }
}
