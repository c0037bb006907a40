/*
 * Holds the current tenant identity, lets it be set or cleared, and exposes an event for identity
 * changes.
 */
using FennoNo.RogerClient.Agent.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Models;
using System;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Agent.Shared.Services;

public interface IAgentTenantManager
{
    event EventHandler<TenantIdentityChangedEventArgs> TenantIdentityChanged;

    TenantIdentity TenantIdentity { get; }

    Task UnsetTenantAsync();

    void SetTenantIdentity(TenantIdentity tenantIdentity);
    /// <summary>
    /// Returns void, so any fetched backend information must surface through state or events.
    /// </summary>
    void GetBackendTenantInfo();
}
