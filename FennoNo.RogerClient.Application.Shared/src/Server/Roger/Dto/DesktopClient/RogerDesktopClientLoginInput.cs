/*
 * Request body holding only a user code string.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;

public class RogerDesktopClientLoginInput
{
    public string UserCode { get; set; }
}
