/*
 * Base for the request/response callers: it serializes the payload to JSON, tags it with its
 * endpoint in metadata, waits on the shared TcpClient for the reply and deserializes that reply.
 */
using Newtonsoft.Json;

namespace FennoNo.RogerClient.IPCClient.RequestResponse;

internal abstract class Caller
{
    protected readonly TcpClient _tcpClient;

    public Caller(TcpClient client)
    {
        _tcpClient = client;
    }

    protected T Call<T>(string endpoint, object data)
    {
        var metadata = new Dictionary<object, object>
        {
            { "Endpoint", endpoint }
        };
        const int timeout = 10000;
        return JsonConvert.DeserializeObject<T>(_tcpClient.SendAndWait(JsonConvert.SerializeObject(data), metadata, timeout));
    }
}
