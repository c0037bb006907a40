using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Application.Shared.Logging;

namespace FennoNo.RogerClient.IPCClient;

/// <summary>
///     Service for managing an IPC (Inter-Process Communication) client.
/// </summary>
internal class IpcClientService : IIpcClientService
{
    private readonly ConnectionManager _connectionManager;
    private readonly ILogger<IpcClientService> _logger;

    /// <summary>
    ///     The IPC service manages the inter-process communication and connections with clients.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="connectionManager">The manager for client connections.</param>
    public IpcClientService(ILogger<IpcClientService> logger, ConnectionManager connectionManager)
    {
        _logger = logger;
        _connectionManager = connectionManager;
    }

    /// <summary>
    ///     Perform start IPC service
    /// </summary>
    public void Start()
    {
        // Start and Stop are synchronous entry points; callers get no signal of whether the link
        // succeeded.
        _logger.LogTrace(LogEvents.Ipc, "Starting IPC service");

        // The returned task is not awaited, so Start returns before the connection is up and any
        // failure surfaces only inside ConnectionManager.
        _connectionManager.StartAsync();
    }

    /// <summary>
    ///     Perform stop IPC service
    /// </summary>
    public void Stop()
    {
        _logger.LogTrace(LogEvents.Ipc, "Stopping IPC service");
        _connectionManager.Stop();
    }
}
