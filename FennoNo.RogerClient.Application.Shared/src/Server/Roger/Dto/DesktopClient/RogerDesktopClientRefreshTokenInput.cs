/*
 * Request body holding only the refresh token string to send.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;

public class RogerDesktopClientRefreshTokenInput
{
    public string RefreshToken { get; set; }
}
