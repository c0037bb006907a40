/*
 * Reports whether tenant self-installation succeeded and for which tenant identity, with an
 * EventData Guid.
 */
using FennoNo.RogerClient.Application.Shared.Models;

namespace FennoNo.RogerClient.Application.Shared.Events.SelfInstallation;

public class TenantSelfInstallationFinishedEventData : EventData
{
    public TenantSelfInstallationFinishedEventData(bool success, TenantIdentity tenantIdentity)
    {
        Success = success;
        TenantIdentity = tenantIdentity;
    }

    public bool Success { get; }
    public TenantIdentity TenantIdentity { get; }
}
