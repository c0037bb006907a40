/*
 * Resolves the current tenant's id, tenancy name and display name by preferring installation
 * options or the agent tenant manager's identity, depending on the value. It also keeps an
 * IRogerTenantProvider's provider list in step with that identity. The constructor subscribes to
 * identity-change and authentication-finished events, which clear or reload providers, and
 * re-raises the provider's updates as TenantProviderChanged. Initialize starts a background task
 * that publishes a tenancy-name-finished event when the options preconfigure a tenancy name.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FennoNo.RogerClient.Agent.Shared.Events;
using FennoNo.RogerClient.Agent.Shared.Services.Authentication;
using FennoNo.RogerClient.Application.Shared.Configuration;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Events.Extensions;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Server.Roger;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.Account;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Agent.Shared.Services
{
    public class CustomTenantProvider: ICurrentTenantProvider
    {
        private readonly ILogger<CustomTenantProvider> _logger;
        private readonly IOptionsSnapshot<RogerInstallationOptions> _options;
        private readonly IAgentTenantManager _agentTenantManager;
        private readonly IAuthenticationManager _authenticationManager;
        private readonly IRogerTenantProvider _rogerTenantProvider;
        private readonly IEventManager _eventManager;

        public event EventHandler<TenantProvidersChangedEventArgs> TenantProviderChanged;

        public string TenantName {
            get { return GetTenantName(); }
        }

        public string TenancyName {
            get { return GetTenancyName(); }
        }

        public List<Provider> Providers {
            get { return _rogerTenantProvider.Providers; }
        }

        public CustomTenantProvider(
            ILogger<CustomTenantProvider> logger,
            IOptionsSnapshot<RogerInstallationOptions> options,
            IAgentTenantManager agentTenantManager,
            IAuthenticationManager authenticationManager,
            IRogerTenantProvider rogerTenantProvider,
            IEventManager eventManager)
        {
            _logger = logger;
            _options = options;
            _agentTenantManager = agentTenantManager;
            _authenticationManager = authenticationManager;
            _rogerTenantProvider = rogerTenantProvider;
            _eventManager = eventManager;

            _agentTenantManager.TenantIdentityChanged += OnTenantIdentityChanged;
            _authenticationManager.TenantAuthenticationFinished += OnTenantAuthenticationFinished;
            // The sender becomes this provider and fresh event args are created, so subscribers
            // never see the inner provider or its args.
            _rogerTenantProvider.ProvidersUpdated += (_, __) => TenantProviderChanged?.Invoke(this, new TenantProvidersChangedEventArgs());
        }

        private async void OnTenantAuthenticationFinished(object sender, TenantAuthenticationFinishedEventArgs e)
        {
            // Uses the tenancy name carried by the event rather than GetTenancyName, so the
            // configured tenant id check is not applied here.
            string tenancyName = e?.TenantIdentity?.TenantProfile?.TenancyName;
            if (!string.IsNullOrWhiteSpace(tenancyName))
            {
                // A null list compares as not equal to zero, so providers load only when the list
                // exists and is empty; an already filled list is not fetched again.
                if (_rogerTenantProvider.Providers?.Count == 0)
                {
                    await _rogerTenantProvider.UpdateProvidersAsync(tenancyName);
                }
            }
        }

        private async void OnTenantIdentityChanged(object sender, TenantIdentityChangedEventArgs e)
        {
            // GetTenancyName returns null when a configured tenant id differs from the identity's
            // profile id, which clears the providers instead of loading them.
            string tenancyName = GetTenancyName();

            if (string.IsNullOrEmpty(tenancyName))
            {
                _rogerTenantProvider.Clear();
            }
            else
            {
                await _rogerTenantProvider.UpdateProvidersAsync(tenancyName);

                // The logged values come from the options, not from the new identity.
                _logger.LogInformation(
                    LogEvents.TenantManager,
                    "Tenant identity is fixed by configuration" +
                        " | [TenantId={TenantId}, TenancyName={TenancyName}, TenantName={TenantName}]",
                    _options.Value.TenantId,
                    _options.Value.TenancyName,
                    _options.Value.TenantName);
            }
        }

        /// <summary>
        /// Get TenantId.
        /// </summary>
        public int? GetTenantId()
        {
            // A configured tenant id takes precedence over the identity's profile id.
            if (_options.Value.IsTenantIdConfigured())
            {
                return _options.Value.TenantId;
            }

            return _agentTenantManager.TenantIdentity?.TenantProfile?.Id;
        }

        private string GetTenancyName()
        {
            string tenancyName = _agentTenantManager.TenantIdentity?.TenantProfile?.TenancyName;

            // With no tenancy name on the identity, the option value is returned without any id
            // check.
            if (string.IsNullOrEmpty(tenancyName))
            {
                return _options.Value.TenancyName;
            }

            int? tenantId = GetTenantId();
            // Example: identity tenancy "a" with profile id 5 and a configured id of 7 gives 7 !=
            // 5, so null. With no configured id, GetTenantId returns 5 and "a" is returned. A null
            // profile id with no configured id also yields null.
            if (tenantId.HasValue && tenantId == _agentTenantManager.TenantIdentity?.TenantProfile?.Id)
            {
                return tenancyName;
            }

            return null;
        }

        private string GetTenantName()
        {
            // The identity's name wins when non-empty; otherwise the configured name is used, with
            // no tenant id check.
            var name = _agentTenantManager.TenantIdentity?.TenantProfile?.Name;

            if (string.IsNullOrEmpty(name))
            {
                return _options.Value.TenantName;
            }

            return name;
        }

        public void Initialize()
        {
            // Fire-and-forget: Initialize returns before the event is published, and the handler
            // passed to ContinueOnException logs a warning instead of surfacing the error to the
            // caller.
            _ = Task.Run(async () =>
            {
                if (_options.Value.IsTenancyNamePreconfigured())
                {
                    await _eventManager.PublishAsync(new TenantIndentifyTenancyNameFinishedEventArgs());
                }
            })
            .ContinueOnException(ex =>
            {
                _logger.LogWarning(LogEvents.TenantManager, "Can't get TenantId from the TenancyName");
            })
            .ConfigureAwait(false);
        }
    }
}
