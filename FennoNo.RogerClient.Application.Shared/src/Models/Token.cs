using System;
using System.Collections.Generic;
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.RestApi;

namespace FennoNo.RogerClient.Application.Shared.Models;

/// <summary>
/// Access and refresh tokens of one client or user, as the server or an external provider issued
/// them. Validity and tenant are read from the access token itself (a JWT).
/// </summary>
public class Token
{
    public string AccessToken { get; set; }

    public string RefreshToken { get; set; }

    public string IdToken { get; set; }

    public string TokenType { get; set; }

    public string UniqueId { get; set; }

    public string ControlKey { get; set; }

    public int DesktopClientId { get; set; }

    /// <summary>
    /// Lifetimes in seconds, as sent by the server.
    /// </summary>
    public int ExpiresIn { get; set; }

    public int RefreshTokenExpireIn { get; set; }

    public DateTimeOffset ExpiresOn { get; set; }

    public DateTimeOffset ExtendedExpiresOn { get; set; }

    public IEnumerable<string> Scopes { get; set; }

    public int? TenantId { get; set; }

    public int? UserId { get; set; }

    public Reference Reference { get; set; }

    public bool IsValid() => JwtTokenValidatorHelper.IsRogerTokenValid(AccessToken);

    /// <summary>
    /// The tenant claim of the access token, or null when the token carries none.
    /// </summary>
    public int? GetTenantId() => JwtTokenValidatorHelper.GetTenantId(AccessToken);

    public DateTime GetExpireAt() => JwtTokenValidatorHelper.GetExpireAt(AccessToken);
}
