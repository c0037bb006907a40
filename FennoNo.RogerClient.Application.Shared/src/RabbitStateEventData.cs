/*
 * Immutable event payload pairing a connection flag with a state text, both set only in the
 * constructor.
 */
using FennoNo.RogerClient.Application.Shared.Models;

namespace FennoNo.RogerClient.Application.Shared
{
    public class RabbitStateEventData
    {
        public RabbitStateEventData(bool connected, string state)
        {
            Connected = connected;
            State = state;
        }

        public bool Connected { get; }

        public string State { get; }
    }
}
