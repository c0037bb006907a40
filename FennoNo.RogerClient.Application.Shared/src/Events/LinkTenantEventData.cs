/*
 * Pairs a tenant profile with a token for linking; both settable.
 */
using FennoNo.RogerClient.Application.Shared.Models;

namespace FennoNo.RogerClient.Application.Shared.Events;

public class LinkTenantEventData
{
    public LinkTenantEventData(TenantProfile tenantProfile, Token token)
    {
        TenantProfile = tenantProfile;
        Token = token;
    }

    public TenantProfile TenantProfile { get; set; }

    public Token Token { get; set; }
}
