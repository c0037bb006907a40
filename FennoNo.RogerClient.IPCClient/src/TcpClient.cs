/*
 * Wraps a WatsonTcpClient that talks to a server on the loopback address. It rebuilds that client
 * when the port changes, when the connection is found down, or when a request fails. CreateClient
 * disposes the old client, builds the new one and rewires its message, connect and disconnect
 * events to this class's own events, so subscribers stay attached across rebuilds. Connect,
 * SendAndWait and ChangePort all go through it, and _lock serialises CreateClient with the locked
 * part of Connect.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WatsonTcp;
using FennoNo.RogerClient.Application.Shared.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.Net;
using System.Text;

namespace FennoNo.RogerClient.IPCClient;

public class TcpClient : IDisposable
{
    public event EventHandler Disconnected;

    /// <summary>
    /// Replaced, not reused, on every rebuild. It is null until a positive port is set, and null
    /// again after Dispose.
    /// </summary>
    private WatsonTcpClient _tcpClient;
    private readonly ILogger<TcpClient> _logger;

    private int _port;
    private bool _isDisposed;
    private readonly object _lock = new object();

    /// <summary>
    /// The default port 0 makes CreateClient log a warning and build nothing, so the wrapped client
    /// stays null until ChangePort supplies a positive port.
    /// </summary>
    public TcpClient(ILogger<TcpClient> logger, int port = 0)
    {
        _logger = logger;
        _port = port;
        CreateClient();
    }

    public event EventHandler<MessageReceivedEventArgs> MessageReceived;
    public event EventHandler<ConnectionEventArgs> Connected;

    public void Connect()
    {
        // A null or disposed wrapped client goes straight to a rebuild with forceConnect, which
        // both creates and connects. With a port of 0 or less nothing is created and the call
        // returns quietly.
        if (_tcpClient == null || _isDisposed)
        {
            CreateClient(true);
            return;
        }
        
        lock (_lock)
        {
            if (_tcpClient.Connected)
            {
                _logger.LogInformation(LogEvents.Ipc, "IPC TCP client is already connected | Port={Port}", _port);
                return;
            }
            
            // The finally block only logs success. A failure from Connect still reaches the
            // caller, which is how ConnectionManager.TryConnect learns of it.
            try
            {
                _tcpClient.Connect();
            }
            finally
            {
                if (_tcpClient.Connected)
                {
                    _logger.LogInformation(LogEvents.Ipc, "IPC TCP client connected | Port={Port}", _port);
                }
            }
        }
    }

    public void Disconnect()
    {
        _tcpClient.Disconnect(true);
    }

    public Task<bool> SendAsync(string message)
    {
        return _tcpClient.SendAsync(message);
    }

    /// <summary>
    /// Returns the reply decoded as UTF-8. On failure the client is rebuilt and the request is sent
    /// once more, so with the default 10000 ms timeout the call can block for about 20 seconds. If
    /// both attempts fail the second failure is thrown.
    /// </summary>
    public string SendAndWait(string message, Dictionary<object, object> metadata, int timeoutMs = 10000)
    {
        try
        {
            EnsureIsConnectedAndNotDisposed();
            var response = _tcpClient.SendAndWait(timeoutMs, message, metadata);
            return Encoding.UTF8.GetString(response.Data);
        }
        catch (Exception ex)
        {
            _logger.LogError(LogEvents.Ipc, ex, "IPC TCP send request has failed  | Port={Port} | Error={Error}", _port, ex.Message);
            try
            {
                // The retry always builds a fresh client, even if the old one still reported
                // connected, then sends once more. CreateClient logs its own errors, so a failed
                // rebuild shows up as the exception from this second send.
                CreateClient(true);
                var response = _tcpClient.SendAndWait(timeoutMs, message, metadata);
                return Encoding.UTF8.GetString(response?.Data);
            }
            catch (Exception exx)
            {
                _logger.LogError(LogEvents.Ipc, exx, "IPC TCP resend the request has failed | Port={Port} | Error={Error}", _port, exx.Message);
                throw;
            }
        }
    }


    public void ChangePort(int port)
    {
        // Equal ports leave everything as it is, keeping any open connection. For example, calling
        // ChangePort(5000) twice rebuilds only once. The rebuild here does not connect.
        if (_port != port)
        {
            _port = port;
            CreateClient();
        }
    }
    
    private void CreateClient(bool forceConnect = false)
    {
        _logger.LogInformation(LogEvents.Ipc, "Creating IPC tcp client | Port={Port}", _port);
        try
        {
            lock (_lock)
            {
                // Checked before the old client is torn down, so an invalid port leaves any
                // existing client in place.
                if (_port <= 0)
                {
                    _logger.LogWarning(LogEvents.Ipc, "Invalid port number for IPC tcp client | Port={Port}", _port);
                    return;
                }
                
                // Unhooking before Dispose stops events from the old client from reaching this
                // wrapper's subscribers.
                if (_tcpClient != null)
                {
                    _tcpClient.Events.MessageReceived -= MessageReceivedHandler;
                    _tcpClient.Events.ServerConnected -= ServerConnected;
                    _tcpClient.Events.ServerDisconnected -= ServerDisconnected;
                    _tcpClient.Dispose();
                    _tcpClient = null;
                }

                // The host is always loopback; only the port varies between rebuilds.
                _tcpClient = new WatsonTcpClient(IPAddress.Loopback.ToString(), _port);
                _tcpClient.Events.MessageReceived += MessageReceivedHandler;
                _tcpClient.Events.ServerConnected += ServerConnected;
                _tcpClient.Events.ServerDisconnected += ServerDisconnected;

                if (forceConnect && !_tcpClient.Connected)
                {
                    _tcpClient.Connect();
                    _logger.LogInformation(LogEvents.Ipc, "IPC tcp client connected | Port={Port}", _port);
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed here, so callers of CreateClient never see a
            // failed build or connect directly.
            _logger.LogError(LogEvents.Ipc, ex, "Error while creating IPC tcp client | Port={Port}", _port);
        }
       
    }

    private void ServerDisconnected(object sender, DisconnectionEventArgs e)
    {
        _logger.LogInformation(LogEvents.Ipc, "IPC Server disconnected event");
        // Raised again with this wrapper as the sender, so ConnectionManager keeps one event
        // source across rebuilds.
        Disconnected?.Invoke(this, e);
    }

    private void ServerConnected(object sender, ConnectionEventArgs e)
    {
        _logger.LogInformation(LogEvents.Ipc, "IPC Server connected event");
        Connected?.Invoke(this, e);
    }


    private void MessageReceivedHandler(object sender, MessageReceivedEventArgs e)
    {
        MessageReceived?.Invoke(this, e);
    }

    private void EnsureIsConnectedAndNotDisposed()
    {
        if (_isDisposed)
        {
            throw new ObjectDisposedException(GetType().Name);
        }

        // Reconnects by building a brand-new client instead of calling Connect on the old one.
        if (!_tcpClient.Connected)
        {
            CreateClient(true);
        }
    }


    /// <summary>
    /// A second call does nothing because of _isDisposed. The disposing flag is not checked, so the
    /// finalizer path also disposes the WatsonTcpClient.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            var tcpClient = _tcpClient;

            if (tcpClient != null)
            {
                tcpClient.Events.MessageReceived -= MessageReceivedHandler;
                tcpClient.Events.ServerConnected -= ServerConnected;
                tcpClient.Events.ServerDisconnected -= ServerDisconnected;
                tcpClient.Dispose();
            }

            _tcpClient = null;
            _isDisposed = true;
        }
    }

    ~TcpClient()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
