/*
 * Holds server connection event data; its constructor passes the connected flag and message
 * unchanged to the base constructor.
 */
namespace FennoNo.RogerClient.Application.Shared.IpcApi
{
    public class ServerConnectionEventData : BaseConnectionEventData
    {
        public ServerConnectionEventData(bool connected, string message) : base(connected, message)
        {
        }
    }
}
