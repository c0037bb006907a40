/*
 * Keeps the authentication providers of one tenant, fetched from the server through a client that
 * sends no credentials, and answers client ID lookups from them. UpdateProvidersAsync checks a
 * tenancy name, then under a lock replaces the provider list and writes the returned tenant ID
 * into the options snapshot. After that it logs and raises ProvidersUpdated. GetProviderClientId
 * and Clear take the same lock over the shared list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.Configuration;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Server.Roger;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.Account;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace FennoNo.RogerClient.Agent.Shared.Services
{
    public class RogerTenantProvider : IRogerTenantProvider
    {
        /// <summary>
        /// UpdateProvidersAsync writes TenantId into this snapshot's Value, so the change sits on
        /// that object and not in the configuration source.
        /// </summary>
        private readonly IOptionsSnapshot<RogerInstallationOptions> _options;
        private readonly INoAuthRogerClient _rogerClient;
        private readonly ILogger<RogerTenantProvider> _logger;

        public List<Provider> Providers { get; private set; }

        public event EventHandler ProvidersUpdated;
        private readonly object _lock = new object();

        public RogerTenantProvider(INoAuthRogerClient rogerClient, ILogger<RogerTenantProvider> logger, IOptionsSnapshot<RogerInstallationOptions> options)
        {
            _rogerClient = rogerClient;
            _logger = logger;
            Providers = new List<Provider>();
            _options = options;
        }

        public async Task UpdateProvidersAsync(string tenancyName)
        {
            var response = await _rogerClient.Account_IsTenantAvailable(new IsTenantAvailableInput
            {
                TenancyName = tenancyName
            });

            var tenantId = response?.Result?.TenantId;

            lock (_lock)
            {
                // A missing response or result gives an empty list, so Providers is never left
                // null.
                Providers = response?.Result?.Providers ?? new List<Provider>();
                // With no tenant ID in the result, the default value of the property's type is
                // stored.
                _options.Value.TenantId = tenantId ?? default;
            }


            _logger.LogInformation(LogEvents.Authentication, "The authentication providers for the tenant has been updated | TenancyName={TenancyName}", tenancyName);
            // The event is raised after the lock is released, so handlers run without holding it.
            this.ProvidersUpdated?.Invoke(this, EventArgs.Empty);
        }

        public string GetProviderClientId(AuthorizationProviderType providerType)
        {
            lock (_lock)
            {
                // Unknown returns an empty string without searching.
                if (providerType == AuthorizationProviderType.Unknown)
                {
                    _logger.LogWarning("Attempted to get client ID for an unknown provider type.");
                    return string.Empty;
                }

                // The enum member's name is compared with each provider name, ignoring case. With
                // no match the result is an empty string.
                return Providers.Find(p => string.Equals(p.Name, providerType.ToString(), StringComparison.OrdinalIgnoreCase))?.ClientId ?? string.Empty;
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                // Empties the current list in place. The tenant ID in options is left as it is,
                // and ProvidersUpdated is not raised.
                Providers.Clear();
                _logger.LogInformation(LogEvents.Authentication, "The authentication providers for the tenant has been removed");
            }
        }
    }
}
