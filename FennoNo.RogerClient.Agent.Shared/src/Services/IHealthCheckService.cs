/*
 * Service contract reporting whether server state is OK and a tenant is configured, with an event
 * for server info changes.
 */
using FennoNo.RogerClient.Application.Shared.Events;
using System;

namespace FennoNo.RogerClient.Agent.Shared.Services;

public interface IHealthCheckService : IService
{
    event EventHandler<ServerInfoChangedEventArgs> ServerInfoChanged;

    bool IsServerStateOk();
    bool IsTenantConfigured();
}
