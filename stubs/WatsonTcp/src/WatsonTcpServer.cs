// Stand-in for the WatsonTcp package (not served by any registry here): the TCP server that
// accepts clients, raises their messages and answers their requests.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WatsonTcp;

/// <summary>
/// Clients are keyed by their remote "ip:port". Connection events and plain messages run on a
/// per-client dispatcher thread in order; each request runs on its own thread. No events after Dispose.
/// </summary>
public sealed class WatsonTcpServer : IDisposable
{
    private readonly IPAddress _address;
    private readonly int _requestedPort;
    private readonly object _sync = new();
    private readonly ConcurrentDictionary<string, Connection> _clients = new();
    private TcpListener _listener;
    private volatile bool _disposed;

    /// <summary>"*", "+", "0.0.0.0" or empty listen on all interfaces; port 0 picks a free port (see Port).</summary>
    public WatsonTcpServer(string listenerIp, int listenerPort)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(listenerPort);
        _address = listenerIp switch
        {
            null or "" or "*" or "+" => IPAddress.Any,
            "localhost" => IPAddress.Loopback,
            _ => IPAddress.Parse(listenerIp),
        };
        _requestedPort = listenerPort;
        Port = listenerPort;
    }

    public WatsonTcpServerEvents Events { get; } = new();
    public WatsonTcpServerCallbacks Callbacks { get; } = new();

    /// <summary>The port actually listened on (known after Start when constructed with 0).</summary>
    public int Port { get; private set; }

    public bool IsListening => _listener != null;

    public void Start()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_listener != null) throw new InvalidOperationException("The server is already listening.");
            var listener = new TcpListener(_address, _requestedPort);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _listener = listener;
            new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "WatsonTcp accept" }.Start();
        }
    }

    /// <summary>Stops listening and drops all clients (ClientDisconnected is raised for each).</summary>
    public void Stop()
    {
        lock (_sync)
        {
            _listener?.Stop();
            _listener = null;
            foreach (var connection in _clients.Values) connection.Close();
        }
    }

    public void Dispose()
    {
        _disposed = true;
        Stop();
    }

    public IEnumerable<string> ListClients() => _clients.Where(c => c.Value.IsOpen).Select(c => c.Key).ToList();

    public void DisconnectClient(string ipPort)
    {
        if (ipPort != null && _clients.TryGetValue(ipPort, out var connection)) connection.Close();
    }

    /// <summary>Sends a plain message to one client; false if it is unknown or the write fails.</summary>
    public Task<bool> SendAsync(string ipPort, string data, Dictionary<object, object> metadata = null)
    {
        if (ipPort == null || !_clients.TryGetValue(ipPort, out var connection)) return Task.FromResult(false);
        return Task.FromResult(connection.Send(new Frame(FrameKind.Message, 0, metadata, Encoding.UTF8.GetBytes(data ?? ""))));
    }

    private void AcceptLoop(TcpListener listener)
    {
        while (true)
        {
            System.Net.Sockets.TcpClient tcp;
            try { tcp = listener.AcceptTcpClient(); }
            catch (Exception) { return; } // listener stopped

            var ipPort = tcp.Client.RemoteEndPoint!.ToString();
            var connection = new Connection(tcp);
            connection.OnFrame = frame => OnFrame(connection, ipPort, frame);
            connection.OnClosed = () =>
            {
                _clients.TryRemove(new KeyValuePair<string, Connection>(ipPort, connection));
                if (!_disposed) Events.OnClientDisconnected(this, new DisconnectionEventArgs(ipPort));
            };
            connection.Post(() =>
            {
                if (!_disposed) Events.OnClientConnected(this, new ConnectionEventArgs(ipPort));
            });
            lock (_sync)
            {
                if (_listener != listener) { tcp.Dispose(); return; } // stopped meanwhile
                _clients[ipPort] = connection;
            }
            connection.Start();
        }
    }

    private void OnFrame(Connection connection, string ipPort, Frame frame)
    {
        if (frame.Kind == FrameKind.Message)
        {
            connection.Post(() =>
            {
                if (!_disposed) Events.OnMessageReceived(this, new MessageReceivedEventArgs(ipPort, frame.Data, frame.Metadata));
            });
            return;
        }
        if (frame.Kind != FrameKind.Request) return;
        // A dedicated thread, so slow callbacks cannot starve the thread pool (or be starved by it).
        Task.Factory.StartNew(() =>
        {
            SyncResponse response = null;
            try { response = Callbacks.SyncRequestReceived?.Invoke(new SyncRequest(ipPort, frame.Data, frame.Metadata)); }
            catch (Exception ex) { Console.Error.WriteLine($"WatsonTcp: SyncRequestReceived failed: {ex}"); }
            connection.Send(new Frame(FrameKind.Response, frame.Id, response?.Metadata, response?.Data ?? []));
        }, TaskCreationOptions.LongRunning);
    }
}
