using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;
using Newtonsoft.Json;

namespace FennoNo.RogerClient.Application.Shared.RestApi.Authentication;

/// <summary>
/// Device-code token poll; Reference tells which token is being asked for and is not sent.
/// </summary>
public class TokenRequest : RogerDesktopClientTokenInput
{
    public TokenRequest(string deviceCode, Reference reference)
    {
        DeviceCode = deviceCode;
        Reference = reference;
    }

    [JsonIgnore]
    public Reference Reference { get; }
}
