using System.Net.Sockets;

namespace FennoNo.RogerClient.Application.Shared.Network.Extensions;

public static class SocketErrorExtensions
{
    /// <summary>
    /// A short sentence for the log; codes without their own text fall back to the code name.
    /// </summary>
    public static string ToHumanMessage(this SocketError error) => error switch
    {
        SocketError.ConnectionRefused => "The connection was refused by the remote host",
        SocketError.ConnectionReset => "The connection was reset by the remote host",
        SocketError.HostNotFound => "The host was not found",
        SocketError.HostUnreachable => "The host is unreachable",
        SocketError.NetworkUnreachable => "The network is unreachable",
        SocketError.TimedOut => "The connection attempt timed out",
        _ => $"Socket error {error}"
    };
}
