/*
 * Keeps the authentication providers for a tenant, refreshes them by tenancy name, and looks up a
 * provider's client ID by type.
 */
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.Account;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace FennoNo.RogerClient.Agent.Shared.Services;

/// <summary>
/// Provides tenant provider information.
/// </summary>
public interface IRogerTenantProvider
{
    List<Provider> Providers { get; }
    /// <summary>
    /// A plain EventHandler carries no data, so subscribers must reread Providers.
    /// </summary>
    event EventHandler ProvidersUpdated;

    Task UpdateProvidersAsync(string tenancyName);

    string GetProviderClientId(AuthorizationProviderType providerType);

    void Clear();
}
