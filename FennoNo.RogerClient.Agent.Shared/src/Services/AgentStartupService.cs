/*
 * Starts the agent's IPC client and, each time the IPC connection reports connected, refreshes the
 * local job list and then asks the user session manager to connect with its authorization
 * provider. Start hands the IPC start to the thread pool and returns at once. The connected event,
 * which drives the rest, arrives later through the event manager subscription made in the
 * constructor. A failure to start the IPC client is logged as critical and does not reach the
 * caller.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Agent.Shared.Services.Sessions;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.RestApi;
using FennoNo.RogerClient.IPCClient;

namespace FennoNo.RogerClient.Agent.Shared.Services
{
    public class AgentStartupService : IAgentStartupService, IService
    {
        private readonly ILogger<AgentStartupService> _logger;
        private readonly IIpcClientService _ipcClientService;
        private readonly IAgentJobManager _jobManager;
        private readonly IConnection _clientConnected;
        private readonly IEventManager _eventManager;
        private readonly IAgentTenantManager _agentTenantManager;
        private readonly IUserSessionManager _userSessionManager;

        public AgentStartupService(ILogger<AgentStartupService> logger,
            IIpcClientService ipcClientService,
            IAgentJobManager jobManager,
            IEventManager eventManager,
            IAgentTenantManager agentTenantManager,
            IUserSessionManager userSessionManager)
        {
            _logger = logger;
            _ipcClientService = ipcClientService;
            _jobManager = jobManager;
            _eventManager = eventManager;
            _agentTenantManager = agentTenantManager;

            // The returned connection is kept in a field for the life of this object; the handler
            // fires on every IpcConnectedEventData, so each reconnect repeats the refresh and the
            // connect request.
            _clientConnected = _eventManager.Subscribe<IpcConnectedEventData>(
                e => { OnClientConnected(); });
            _userSessionManager = userSessionManager;
        }


        private void OnClientConnected()
        {
            _logger.LogEvent<AgentStartupService, IpcConnectedEventData>(LogLevel.Trace);
            // Work runs off the event thread so publishing the connect event does not wait for it.
            // Jobs refresh before the session connect request, which also runs when the refresh
            // fails.
            Task.Run(async () =>
            {
                try
                {
                    await _jobManager.RefreshLocalJobsList();
                }
                catch (Exception ex)
                {
                    _logger.LogError(LogEvents.Startup, ex, "Refreshing the local jobs list failed");
                }

                await _userSessionManager.ConnectRequestAsync(_userSessionManager.GetAuthorizationProvider());
            });
        }


        public void Start()
        {
            // StartInternalAsync has no awaits, so the IPC start runs synchronously on the pool
            // thread, and the caller does not observe the task.
            Task.Run(async () => StartInternalAsync());
        }


        private async Task StartInternalAsync()
        {
            try
            {
                _ipcClientService.Start();
            }
            catch (Exception ex)
            {
                _logger.LogCritical(LogEvents.Startup, ex, "Unexpected error during agent startup");
            }
        }

        public void Stop()
        {
            // Stop only writes a trace entry; the IPC client and the event subscription are left
            // as they are.
            _logger.LogTrace(LogEvents.Startup, "Stopping trayicon service");
        }
    }
}
