// Stand-in for the WatsonTcp package (not served by any registry here): event args, event
// containers and the request/response types shared by client and server.
using System.Text;

namespace WatsonTcp;

/// <summary>Raised when a connection is established; IpPort is the remote end ("ip:port").</summary>
public class ConnectionEventArgs(string ipPort) : EventArgs
{
    public string IpPort { get; } = ipPort;
}

/// <summary>Raised once when an established connection ends, whatever the reason.</summary>
public class DisconnectionEventArgs(string ipPort) : EventArgs
{
    public string IpPort { get; } = ipPort;
}

/// <summary>A plain (non-request) message. Metadata is never null; keys and values are strings.</summary>
public class MessageReceivedEventArgs(string ipPort, byte[] data, Dictionary<object, object> metadata) : EventArgs
{
    public string IpPort { get; } = ipPort;
    public byte[] Data { get; } = data;
    public Dictionary<object, object> Metadata { get; } = metadata ?? new();
}

/// <summary>A request sent by a client's SendAndWait, handed to the server's SyncRequestReceived callback.</summary>
public class SyncRequest(string ipPort, byte[] data, Dictionary<object, object> metadata)
{
    public string IpPort { get; } = ipPort;
    public byte[] Data { get; } = data;
    public Dictionary<object, object> Metadata { get; } = metadata ?? new();
}

/// <summary>The reply to a SyncRequest; on the client it is the result of SendAndWait.</summary>
public class SyncResponse
{
    /// <summary>Builds the reply to <paramref name="request"/> with a UTF-8 text payload.</summary>
    public SyncResponse(SyncRequest request, string data, Dictionary<object, object> metadata = null)
        : this(Encoding.UTF8.GetBytes(data ?? ""), metadata) { }

    internal SyncResponse(byte[] data, Dictionary<object, object> metadata)
    {
        Data = data ?? [];
        Metadata = metadata ?? new();
    }

    public byte[] Data { get; }
    public Dictionary<object, object> Metadata { get; }
}

public class WatsonTcpClientEvents
{
    public event EventHandler<MessageReceivedEventArgs> MessageReceived;
    public event EventHandler<ConnectionEventArgs> ServerConnected;
    public event EventHandler<DisconnectionEventArgs> ServerDisconnected;

    internal void OnMessageReceived(object s, MessageReceivedEventArgs e) => MessageReceived?.Invoke(s, e);
    internal void OnServerConnected(object s, ConnectionEventArgs e) => ServerConnected?.Invoke(s, e);
    internal void OnServerDisconnected(object s, DisconnectionEventArgs e) => ServerDisconnected?.Invoke(s, e);
}

public class WatsonTcpServerEvents
{
    public event EventHandler<ConnectionEventArgs> ClientConnected;
    public event EventHandler<DisconnectionEventArgs> ClientDisconnected;
    /// <summary>Raised for plain messages only; requests go to Callbacks.SyncRequestReceived.</summary>
    public event EventHandler<MessageReceivedEventArgs> MessageReceived;

    internal void OnClientConnected(object s, ConnectionEventArgs e) => ClientConnected?.Invoke(s, e);
    internal void OnClientDisconnected(object s, DisconnectionEventArgs e) => ClientDisconnected?.Invoke(s, e);
    internal void OnMessageReceived(object s, MessageReceivedEventArgs e) => MessageReceived?.Invoke(s, e);
}

public class WatsonTcpServerCallbacks
{
    /// <summary>
    /// Answers client requests; each runs on its own background thread, so requests may be handled
    /// concurrently. If it is null or throws, the client gets an empty reply.
    /// </summary>
    public Func<SyncRequest, SyncResponse> SyncRequestReceived { get; set; }
}
