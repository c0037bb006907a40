/*
 * Immutable event payload: a connection flag and a message, both set only in the constructor.
 */
using FennoNo.RogerClient.Application.Shared.Models;

namespace FennoNo.RogerClient.Application.Shared
{
    public class BaseConnectionEventData
    {
        public BaseConnectionEventData(bool connected, string message)
        {
            Connected = connected;
            Message = message;
        }

        public bool Connected { get; }

        public string Message { get; }
    }
}
