namespace FennoNo.RogerClient.IPCClient;

/// <summary>
/// Lifecycle of the IPC client connection.
/// </summary>
public interface IIpcClientService
{
    /// <summary>
    ///     Perform start IPC service
    /// </summary>
    void Start();

    /// <summary>
    ///     Perform stop IPC service
    /// </summary>
    void Stop();
}
