// Stand-in for the WatsonTcp package (not served by any registry here): the TCP client with plain
// messages and blocking request/response (SendAndWait).
using System.Text;

namespace WatsonTcp;

/// <summary>
/// A reconnectable client. Events run on a per-connection dispatcher thread (ServerConnected first,
/// then messages in arrival order, ServerDisconnected last), never on the socket receive thread, so
/// handlers may call SendAndWait. No events are raised after Dispose.
/// </summary>
public sealed class WatsonTcpClient : IDisposable
{
    private readonly string _serverIp;
    private readonly int _serverPort;
    private readonly object _sync = new();
    private Connection _connection;
    private volatile bool _disposed;

    public WatsonTcpClient(string serverIp, int serverPort)
    {
        ArgumentException.ThrowIfNullOrEmpty(serverIp);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(serverPort);
        _serverIp = serverIp;
        _serverPort = serverPort;
    }

    public WatsonTcpClientEvents Events { get; } = new();

    public bool Connected => _connection?.IsOpen == true;

    /// <summary>Connects synchronously (no-op if already connected); throws SocketException if nobody listens.</summary>
    public void Connect()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (Connected) return;

            var tcp = new System.Net.Sockets.TcpClient();
            try { tcp.Connect(_serverIp, _serverPort); }
            catch { tcp.Dispose(); throw; }

            var ipPort = $"{_serverIp}:{_serverPort}";
            var connection = new Connection(tcp);
            connection.OnFrame = frame =>
            {
                if (frame.Kind != FrameKind.Message) return; // this client does not answer requests
                connection.Post(() =>
                {
                    if (!_disposed)
                        Events.OnMessageReceived(this, new MessageReceivedEventArgs(ipPort, frame.Data, frame.Metadata));
                });
            };
            connection.OnClosed = () =>
            {
                if (!_disposed) Events.OnServerDisconnected(this, new DisconnectionEventArgs(ipPort));
            };
            connection.Post(() =>
            {
                if (!_disposed) Events.OnServerConnected(this, new ConnectionEventArgs(ipPort));
            });
            _connection = connection;
            connection.Start();
        }
    }

    /// <summary>Closes the connection (ServerDisconnected follows). No notice frame is sent; the server sees the socket close.</summary>
    public void Disconnect(bool sendNotice = true) => _connection?.Close();

    /// <summary>Sends a plain message; false if not connected or the write fails.</summary>
    public Task<bool> SendAsync(string data, Dictionary<object, object> metadata = null, CancellationToken token = default)
    {
        if (token.IsCancellationRequested) return Task.FromCanceled<bool>(token);
        var connection = _connection;
        if (_disposed || connection == null) return Task.FromResult(false);
        return Task.FromResult(connection.Send(new Frame(FrameKind.Message, 0, metadata, Encoding.UTF8.GetBytes(data ?? ""))));
    }

    /// <summary>
    /// Sends a request and blocks until the server answers it. Throws TimeoutException after
    /// <paramref name="timeoutMs"/>, IOException if not connected or the connection drops.
    /// </summary>
    public SyncResponse SendAndWait(int timeoutMs, string data, Dictionary<object, object> metadata = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(timeoutMs);
        var connection = _connection ?? throw new IOException("Not connected to the server.");
        var reply = connection.Request(timeoutMs, metadata, Encoding.UTF8.GetBytes(data ?? ""));
        return new SyncResponse(reply.Data, reply.Metadata);
    }

    public void Dispose()
    {
        _disposed = true;
        _connection?.Close();
    }
}
