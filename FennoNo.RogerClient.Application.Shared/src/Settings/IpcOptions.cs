/*
 * Holds a single settable integer port for the IPC options.
 */
namespace FennoNo.RogerClient.Application.Shared.Settings;

public class IpcOptions
{
    public int Port { get; set; }
}
