using System.Net;
using System.Net.Sockets;

namespace FennoNo.RogerClient.Application.Shared.Network;

public static class NetworkHelper
{
    /// <summary>
    /// Asks the system for a free loopback port; the port is released again before returning, so
    /// another process may take it in between.
    /// </summary>
    public static int FindFreeLocalhostPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            listener.Stop();
        }
    }
}
