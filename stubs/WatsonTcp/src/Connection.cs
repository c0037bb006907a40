// Stand-in for the WatsonTcp package (not served by any registry here): one framed TCP connection
// with a receive thread, an in-order dispatcher thread and request/response matching.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;

namespace WatsonTcp;

internal enum FrameKind : byte { Message = 1, Request = 2, Response = 3 }

internal sealed record Frame(FrameKind Kind, long Id, Dictionary<object, object> Metadata, byte[] Data);

/// <summary>
/// Wire format, per frame: int32 LE length of the rest, then kind (byte), request id (int64 LE),
/// metadata pair count (int32 LE), each key and value as a BinaryWriter string (7-bit length +
/// UTF-8), and the payload bytes up to the end of the frame.
/// </summary>
internal sealed class Connection
{
    private const int MaxFrameLength = 64 * 1024 * 1024;
    private readonly System.Net.Sockets.TcpClient _tcp;
    private readonly NetworkStream _stream;
    private readonly object _writeLock = new();
    private readonly object _queueLock = new();
    private readonly BlockingCollection<Action> _queue = new();
    private readonly ConcurrentDictionary<long, TaskCompletionSource<Frame>> _pending = new();
    private long _nextId;
    private volatile bool _closed;

    public Connection(System.Net.Sockets.TcpClient tcp)
    {
        _tcp = tcp;
        _tcp.NoDelay = true;
        _stream = tcp.GetStream();
    }

    /// <summary>Called on the receive thread for every Message or Request frame.</summary>
    public Action<Frame> OnFrame { get; set; }

    /// <summary>Called once on the dispatcher thread, after all messages queued before the close.</summary>
    public Action OnClosed { get; set; }

    public bool IsOpen => !_closed;

    public void Start()
    {
        new Thread(ReceiveLoop) { IsBackground = true, Name = "WatsonTcp receive" }.Start();
        new Thread(DispatchLoop) { IsBackground = true, Name = "WatsonTcp dispatch" }.Start();
    }

    /// <summary>Queues work for the dispatcher thread (in order); dropped once the connection is closed.</summary>
    public void Post(Action action)
    {
        lock (_queueLock) { if (!_closed) _queue.Add(action); }
    }

    /// <summary>Writes one frame; returns false (and closes the connection) if that fails.</summary>
    public bool Send(Frame frame)
    {
        if (_closed) return false;
        var bytes = Encode(frame);
        try
        {
            lock (_writeLock) _stream.Write(bytes);
            return true;
        }
        catch (Exception)
        {
            Close();
            return false;
        }
    }

    /// <summary>Sends a request and blocks until its response arrives, the timeout passes or the connection ends.</summary>
    public Frame Request(int timeoutMs, Dictionary<object, object> metadata, byte[] data)
    {
        var id = Interlocked.Increment(ref _nextId);
        var tcs = new TaskCompletionSource<Frame>();
        _pending[id] = tcs;
        try
        {
            if (_closed || !Send(new Frame(FrameKind.Request, id, metadata, data)))
                throw new IOException("Not connected to the server.");
            if (Task.WaitAny([tcs.Task], timeoutMs) < 0)
                throw new TimeoutException($"No response within {timeoutMs} ms.");
            return tcs.Task.GetAwaiter().GetResult();
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    /// <summary>Closes the socket, fails pending requests and queues OnClosed; only the first call acts.</summary>
    public void Close()
    {
        lock (_queueLock)
        {
            if (_closed) return;
            _closed = true;
        }
        try { _tcp.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { /* already gone */ }
        _tcp.Close();
        foreach (var tcs in _pending.Values)
            tcs.TrySetException(new IOException("The connection was closed."));
        lock (_queueLock)
        {
            _queue.Add(() => OnClosed?.Invoke());
            _queue.CompleteAdding();
        }
    }

    private void ReceiveLoop()
    {
        try
        {
            var lengthBuffer = new byte[4];
            while (!_closed)
            {
                _stream.ReadExactly(lengthBuffer);
                var length = BinaryPrimitives.ReadInt32LittleEndian(lengthBuffer);
                if (length < 13 || length > MaxFrameLength) throw new InvalidDataException("Bad frame length.");
                var body = new byte[length];
                _stream.ReadExactly(body);
                var frame = Decode(body);
                if (frame.Kind == FrameKind.Response)
                {
                    if (_pending.TryGetValue(frame.Id, out var tcs)) tcs.TrySetResult(frame);
                }
                else
                {
                    OnFrame?.Invoke(frame);
                }
            }
        }
        catch (Exception)
        {
            // End of stream, socket error or local close: the connection is over either way.
        }
        finally
        {
            Close();
        }
    }

    private void DispatchLoop()
    {
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try { action(); }
            catch (Exception ex) { Console.Error.WriteLine($"WatsonTcp: event handler failed: {ex}"); }
        }
    }

    private static byte[] Encode(Frame frame)
    {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            w.Write(0); // length placeholder
            w.Write((byte)frame.Kind);
            w.Write(frame.Id);
            w.Write(frame.Metadata?.Count ?? 0);
            foreach (var (key, value) in frame.Metadata ?? [])
            {
                w.Write(key?.ToString() ?? "");
                w.Write(value?.ToString() ?? "");
            }
            w.Write(frame.Data ?? []);
        }
        var bytes = ms.ToArray();
        BinaryPrimitives.WriteInt32LittleEndian(bytes, bytes.Length - 4);
        return bytes;
    }

    private static Frame Decode(byte[] body)
    {
        using var r = new BinaryReader(new MemoryStream(body), Encoding.UTF8);
        var kind = (FrameKind)r.ReadByte();
        var id = r.ReadInt64();
        var count = r.ReadInt32();
        var metadata = new Dictionary<object, object>();
        for (var i = 0; i < count; i++)
        {
            var key = r.ReadString();
            metadata[key] = r.ReadString();
        }
        var data = body[(int)r.BaseStream.Position..];
        return new Frame(kind, id, metadata, data);
    }
}
