using System;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;

namespace FennoNo.RogerClient.Application.Shared.RestApi.Authentication;

/// <summary>
/// Device-code reply of DesktopClient/Authenticate, as the QR sign-in reads it.
/// </summary>
public class AuthenticateResponse : RogerDesktopClientAuthenticationResponse
{
    public DateTime ExpiresAt => ExpireAt;
}
