// Stand-in for the Roger cloud server (not reachable here): signed JWT access and refresh tokens, key kept in a file.
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace RogerServer;

static class Kinds
{
    /// <summary>Token of a Roger user (TokenAuth sign-in).</summary>
    public const string RogerUser = "roger-user";
    /// <summary>Token of a paired desktop client, no user.</summary>
    public const string DcTenant = "desktop-client-tenant";
    /// <summary>Token of a desktop client with a signed-in user.</summary>
    public const string DcUser = "desktop-client-user";
}

/// <summary>Who a token speaks for. Kind is one of <see cref="Kinds"/>.</summary>
sealed record Identity(string Kind, int TenantId, int? UserId = null, int? DesktopClientId = null, Guid? ClientGuid = null);

sealed record TokenPair(string AccessToken, int ExpireInSeconds, string RefreshToken, int RefreshTokenExpireInSeconds);

sealed class TokenService
{
    const string TenantClaim = "http://www.aspnetboilerplate.com/identity/claims/tenantId";
    const string KindClaim = "roger_kind", UseClaim = "roger_token_use", UserClaim = "roger_user_id";
    const string ClientClaim = "roger_desktop_client_id", GuidClaim = "roger_client_guid";
    const string Issuer = "RogerServer", Audience = "RogerClient";

    readonly byte[] _keyBytes;
    readonly SymmetricSecurityKey _key;
    readonly JwtSecurityTokenHandler _handler = new() { MapInboundClaims = false };

    /// <summary>Creates the 256-bit signing key on first start so tokens stay valid across restarts.</summary>
    public TokenService(string keyFile)
    {
        if (!File.Exists(keyFile))
        {
            File.WriteAllText(keyFile, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        }

        _keyBytes = Convert.FromBase64String(File.ReadAllText(keyFile).Trim());
        _key = new SymmetricSecurityKey(_keyBytes);
    }

    public TokenPair Issue(Identity id, int accessSeconds, int refreshSeconds) =>
        new(Create(id, "access", accessSeconds), accessSeconds, Create(id, "refresh", refreshSeconds), refreshSeconds);

    /// <summary>The identity of a token with a valid signature and lifetime and the wanted use, else null.</summary>
    public Identity Validate(string jwt, bool refresh)
    {
        if (string.IsNullOrWhiteSpace(jwt))
        {
            return null;
        }

        try
        {
            _handler.ValidateToken(jwt, new TokenValidationParameters
            {
                IssuerSigningKey = _key,
                ValidIssuer = Issuer,
                ValidAudience = Audience,
                ClockSkew = TimeSpan.Zero,
            }, out var validated);

            var claims = ((JwtSecurityToken)validated).Claims.ToDictionary(c => c.Type, c => c.Value);
            if (claims.GetValueOrDefault(UseClaim) != (refresh ? "refresh" : "access"))
            {
                return null;
            }

            return new Identity(claims[KindClaim], int.Parse(claims[TenantClaim]),
                claims.TryGetValue(UserClaim, out var user) ? int.Parse(user) : null,
                claims.TryGetValue(ClientClaim, out var client) ? int.Parse(client) : null,
                claims.TryGetValue(GuidClaim, out var guid) ? Guid.Parse(guid) : null);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Stable per desktop client, so it survives restarts like the tokens do.</summary>
    public string ControlKey(int desktopClientId) =>
        Convert.ToHexString(HMACSHA256.HashData(_keyBytes, Encoding.UTF8.GetBytes("control:" + desktopClientId)))[..32].ToLowerInvariant();

    string Create(Identity id, string use, int lifetimeSeconds)
    {
        var now = DateTime.UtcNow;
        var claims = new List<Claim>
        {
            new(JwtRegisteredClaimNames.Sub, id.UserId?.ToString() ?? "desktop-client:" + id.DesktopClientId),
            new(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
            new(TenantClaim, id.TenantId.ToString()),
            new(KindClaim, id.Kind),
            new(UseClaim, use),
        };
        if (id.UserId != null)
        {
            claims.Add(new(UserClaim, id.UserId.ToString()));
        }

        if (id.DesktopClientId != null)
        {
            claims.Add(new(ClientClaim, id.DesktopClientId.ToString()));
            claims.Add(new(GuidClaim, id.ClientGuid.ToString()));
        }

        return _handler.CreateEncodedJwt(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(claims),
            Issuer = Issuer,
            Audience = Audience,
            NotBefore = now,
            IssuedAt = now,
            Expires = now.AddSeconds(lifetimeSeconds),
            SigningCredentials = new SigningCredentials(_key, SecurityAlgorithms.HmacSha256),
        });
    }
}
