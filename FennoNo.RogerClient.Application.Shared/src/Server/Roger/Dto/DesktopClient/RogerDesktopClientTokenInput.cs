/*
 * Token request whose grant type and client id are fixed get-only values; callers set only
 * DeviceCode.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;

public class RogerDesktopClientTokenInput
{
    public string GrantType => "urn:ietf:params:oauth:grant-type:device_code";
    public string DeviceCode { get; set; }
    public string ClientId => "desktop_client";
}
