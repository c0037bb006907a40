/*
 * Token answer: access and refresh tokens with lifetimes in seconds, a control key, desktop client
 * and tenant ids, and a nullable user id.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;

public class RogerDesktopClientTokenResponse
{
    public string AccessToken { get; set; }

    public int ExpireInSeconds { get; set; }

    public string RefreshToken { get; set; }

    public int RefreshTokenExpireInSeconds { get; set; }

    public string ControlKey { get; set; }

    public int DesktopClientId { get; set; }

    public int? UserId { get; set; }

    public int TenantId { get; set; }
}
