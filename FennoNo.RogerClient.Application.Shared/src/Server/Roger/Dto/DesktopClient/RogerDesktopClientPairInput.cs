/*
 * Request body holding only a user code, shaped like RogerDesktopClientLoginInput.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;

public class RogerDesktopClientPairInput
{
    public string UserCode { get; set; }
}
