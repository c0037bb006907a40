/*
 * Carries a received tenant profile plus the base EventData Guid.
 */
using FennoNo.RogerClient.Application.Shared.Models;

namespace FennoNo.RogerClient.Application.Shared.Events.SelfInstallation;

public class InstallationTenantInfoReceivedEventData : EventData
{
    public InstallationTenantInfoReceivedEventData(TenantProfile tenantProfile)
    {
        TenantProfile = tenantProfile;
    }

    public TenantProfile TenantProfile { get; }
}
