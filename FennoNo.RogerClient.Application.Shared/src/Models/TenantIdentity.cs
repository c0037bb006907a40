namespace FennoNo.RogerClient.Application.Shared.Models;

/// <summary>
/// The tenant the desktop client is linked to, with the client's tenant token.
/// </summary>
public class TenantIdentity
{
    public TenantProfile TenantProfile { get; set; }

    public Token Token { get; set; }

    /// <summary>
    /// Two nulls are equal; otherwise the tenant and the access token must match.
    /// </summary>
    public static bool HasEqualValues(TenantIdentity x, TenantIdentity y)
    {
        if (x == null || y == null)
        {
            return x == y;
        }

        return x.TenantProfile?.Id == y.TenantProfile?.Id
            && x.TenantProfile?.TenancyName == y.TenantProfile?.TenancyName
            && x.TenantProfile?.Name == y.TenantProfile?.Name
            && x.Token?.AccessToken == y.Token?.AccessToken;
    }
}
