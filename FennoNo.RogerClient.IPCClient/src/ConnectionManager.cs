/*
 * Keeps one loopback IPC connection to a local service alive and passes its traffic on. The
 * constructor hooks the TcpClient's events. StartAsync runs a retry loop that asks IpcPortProvider
 * for the port and connects. Every disconnect publishes IpcDisconnected and enters that loop again
 * until Stop sets the stopping flag. Connection results go out through the public EventManager,
 * and received messages are raised again unchanged through MessageReceived.
 */
using System;
using System.Threading.Tasks;
using Easy.MessageHub;
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Application.Shared;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Events.Extensions;
using FennoNo.RogerClient.Application.Shared.IpcApi;
using FennoNo.RogerClient.Application.Shared.Logging;
using Nito.AsyncEx;
using WatsonTcp;

namespace FennoNo.RogerClient.IPCClient;

public class ConnectionManager : IDisposable
{
    /// <summary>
    /// Assigned from outside after construction. The connect, disconnect and failure paths use it
    /// without a null check, so it must be set before StartAsync.
    /// </summary>
    public IEventManager EventManager;
    /// <summary>
    /// Backs Subscribe and Unsubscribe, and each instance owns its own hub.
    /// </summary>
    private readonly IMessageHub _localMessageHub;
    private readonly object _connectingSyncRoot = new();
    private readonly IpcPortProvider _ipcPortProvider;
    private readonly ILogger<ConnectionManager> _logger;
    
    private readonly TcpClient _tcpClient;
    private bool _stopping;
    private bool disposedValue;
    /// <summary>
    /// Checked and set under _connectingSyncRoot when ConnectAsync starts, so only one retry loop
    /// runs at a time. A second caller returns at once without waiting.
    /// </summary>
    private bool _connecting;

    public ConnectionManager(ILogger<ConnectionManager> logger, TcpClient tcpClient, IpcPortProvider ipcPortProvider)
    {
        _ipcPortProvider = ipcPortProvider;
        _localMessageHub = new MessageHub();
        _logger = logger;
        _tcpClient = tcpClient;
        _tcpClient.MessageReceived += MessageReceivedHandler;
        _tcpClient.Connected += OnClientConnected;
        _tcpClient.Disconnected += OnClientDisconnected;
    }

    public event EventHandler<MessageReceivedEventArgs> MessageReceived;

    private void MessageReceivedHandler(object sender, MessageReceivedEventArgs e)
    {
        _logger.LogEvent<ConnectionManager, MessageReceivedEventArgs>(LogLevel.Trace);
        MessageReceived?.Invoke(sender, e);
    }

    private void OnClientConnected(object sender, ConnectionEventArgs e)
    {
        _logger.LogEvent<ConnectionManager, ConnectionEventArgs>(LogLevel.Trace);
        // AsyncContext.Run blocks the client's event thread until the publish task finishes.
        AsyncContext.Run(() =>
        {
            return EventManager.PublishAsync(new IpcConnectedEventData(e.IpPort))
                .ContinueOnException(ex => { _logger.LogError(LogEvents.Events, ex, "Publishing event doesn't not finished successfuly | Event={Event}", nameof(IpcConnectedEventData)); })
                .ConfigureAwait(false);
        });
    }

    private void OnClientDisconnected(object sender, EventArgs e)
    {
        _logger.LogEvent<ConnectionManager, EventArgs>(LogLevel.Trace);
        // Reconnecting from the disconnect handler retries a dropped service without any outside
        // call. After Stop, _stopping makes the loop exit on its first check.
        AsyncContext.Run(async () =>
        {
            await EventManager.PublishAsync(new IpcDisconnected());
            await ConnectAsync();
        });
    }

    public Task StartAsync()
    {
        _logger.LogTrace(LogEvents.Ipc, "Starting IPC service");
        _stopping = false;
        return ConnectAsync();
    }

    public void Stop()
    {
        _logger.LogTrace(LogEvents.Ipc, "Stopping IPC service");
        _stopping = true;
        try
        {
            _tcpClient.Disconnect();
        }
        catch
        {
        }
    }

    private async Task ConnectAsync()
    {
        lock (_connectingSyncRoot)
        {
            if (_connecting) return;

            _connecting = true;
        }

        try
        {
            _logger.LogTrace(LogEvents.Ipc, "IPC connecting");
            while (!_stopping && !TryConnect()) await Task.Delay(100);
        }
        finally
        {
            _connecting = false;
        }

        _logger.LogInformation(LogEvents.Ipc, "IPC connected");
    }

    private bool TryConnect()
    {
        try
        {
            var port = _ipcPortProvider.GetPort();
            // A missing or non-positive port counts as unrecoverable and ends the whole process
            // with exit code -1 instead of retrying.
            if (port == null || port < 1)
            {
                _logger.LogCritical(LogEvents.Ipc, "Agent can't find out the port of the service");
                Environment.Exit(-1);
            }

            // ChangePort rebuilds the underlying client only when the port differs, so Connect
            // then targets the latest port.
            _tcpClient.ChangePort(port.Value);
            _tcpClient.Connect();
        }
        catch (Exception e)
        {
            // Any exception from the port lookup or the connect becomes a false result plus a
            // published failure event, so the loop in ConnectAsync keeps retrying.
            AsyncContext.Run(() =>
            {
                return EventManager.PublishAsync(new IpcConnectionFailedEventData())
                    .ContinueOnException(ex => { _logger.LogError(LogEvents.Events, ex, "Publishing event doesn't finished successfuly | Event={Event}", nameof(IpcConnectionFailedEventData)); })
                    .ConfigureAwait(false);
            });
            return false;
        }

        return true;
    }

    public Task<bool> SendAsync(string message) => _tcpClient.SendAsync(message);

    public Guid Subscribe<T>(Action<T> action) => _localMessageHub.Subscribe(action);

    public void Unsubscribe(Guid guid) => _localMessageHub.Unsubscribe(guid);

    /// <summary>
    /// Only detaches the three TcpClient handlers and does not dispose the TcpClient itself.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            var tcpClient = _tcpClient;
            if (tcpClient != null)
            {
                tcpClient.MessageReceived -= MessageReceivedHandler;
                tcpClient.Connected -= OnClientConnected;
                tcpClient.Disconnected -= OnClientDisconnected;
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
