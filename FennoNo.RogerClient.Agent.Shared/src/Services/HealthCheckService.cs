/*
 * Keeps the last known server info in one shared field and re-announces every change through
 * ServerInfoChanged. The constructor subscribes to three event-manager events, each of which
 * updates the field and then raises ServerInfoChanged. An IPC connect fetches fresh info from the
 * server caller and marks it online, and a disconnect marks the current value offline. A received
 * ServerInfoChangedEventArgs replaces the value outright. The two query methods read whatever
 * value the most recent event left.
 */
using FennoNo.RogerClient.Application.Shared;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.IPCClient.RequestResponse;
using Microsoft.Extensions.Logging;

namespace FennoNo.RogerClient.Agent.Shared.Services
{
    public class HealthCheckService : IHealthCheckService, IService
    {
        /// <summary>
        /// Handles returned by each Subscribe call in the constructor.
        /// </summary>
        private readonly IConnection _ipcConnected, _ipcDisconnected, _serverStateChanged;
        private readonly ILogger<HealthCheckService> _logger;
        private readonly IServerCaller _ipcServerCaller;
        private ServerInfoEventData _serverInfo;

        public event EventHandler<ServerInfoChangedEventArgs>? ServerInfoChanged;

        public HealthCheckService(ILogger<HealthCheckService> logger, IEventManager eventManager, IServerCaller ipcServerCaller)
        {
            _logger = logger;
            _ipcServerCaller = ipcServerCaller;
            // Starting from a default gives the queries and the disconnect handler a value before
            // any event arrives.
            _serverInfo = ServerInfoEventData.Default();

            _ipcConnected = eventManager.Subscribe<IpcConnectedEventData>(eventArgs =>
            {
                _logger.LogEvent<HealthCheckService, IpcConnectedEventData>(LogLevel.Trace);
                // If GetServerInfo returns null, DefaultOnline is used instead, and GoOnline is
                // applied in both cases.
                var serverInfo = _ipcServerCaller.GetServerInfo() ?? ServerInfoEventData.DefaultOnline();
                _serverInfo = serverInfo.GoOnline();
                RaiseServerStateChangedEvent(_serverInfo);
            });

            _ipcDisconnected = eventManager.Subscribe<IpcDisconnected>(eventArgs =>
            {
                _logger.LogEvent<HealthCheckService, IpcDisconnected>(LogLevel.Trace);
                // Derives from the current value rather than reloading from the server.
                _serverInfo = _serverInfo.GoOffline();
                RaiseServerStateChangedEvent(_serverInfo);
            });

            _serverStateChanged = eventManager.Subscribe<ServerInfoChangedEventArgs>(eventArgs =>
            {
                _logger.LogEvent<HealthCheckService, ServerInfoChangedEventArgs>(LogLevel.Trace);
                _serverInfo = eventArgs.ServerInfo;
                RaiseServerStateChangedEvent(eventArgs.ServerInfo);
            });
        }

        private void RaiseServerStateChangedEvent(ServerInfoEventData eventArgs)
        {
            ServerInfoChanged?.Invoke(this, new ServerInfoChangedEventArgs(eventArgs));
        }

        public bool IsServerStateOk()
        {
            // Needs both a live connection and a TenantConfigured state; IsTenantConfigured
            // checks only the state, so it can stay true while offline.
            return _serverInfo != null && _serverInfo.Online && _serverInfo.State == AuthenticationState.TenantConfigured;
        }

        /// <summary>
        /// If the field is null, the comparison is false, so this returns false.
        /// </summary>
        public bool IsTenantConfigured()
        {
            return _serverInfo?.State == AuthenticationState.TenantConfigured;
        }
    }
}
