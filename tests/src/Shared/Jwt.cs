/*
 * Builds signed JWTs for the tests. Create sets the lifetime and adds the ABP tenant claim only
 * when a tenant id is given, and Valid wraps Create with a window around the current time.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace RogerClient.Tests.Shared;

/// <summary>
/// Tokens shaped like the server's: a lifetime and the ABP tenant claim.
/// </summary>
public static class Jwt
{
    /// <summary>
    /// A fixed 32-byte key, the size HMAC-SHA256 takes, so every token built here is signed with
    /// the same key.
    /// </summary>
    private static readonly SigningCredentials Credentials = new(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(new string('k', 32))), SecurityAlgorithms.HmacSha256);

    public static string Create(int? tenantId, DateTime notBefore, DateTime expires)
    {
        // With a null tenant id the token carries no claims, which lets tests check the no-tenant
        // case.
        var claims = tenantId.HasValue
            ? new[] { new Claim("http://www.aspnetboilerplate.com/identity/claims/tenantId", tenantId.ToString()) }
            : Array.Empty<Claim>();
        return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken("test", "test", claims, notBefore, expires, Credentials));
    }

    /// <summary>
    /// The token is valid from one minute ago until one hour from now, so it is valid now; the
    /// tenant defaults to 5.
    /// </summary>
    public static string Valid(int? tenantId = 5) => Create(tenantId, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddHours(1));
}
