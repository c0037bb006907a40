/*
 * Sends server requests through Caller and shields callers from failures in both lookups. A
 * timeout or any other exception is logged as a warning and replaced by a default value instead of
 * being thrown. ConfigureTenant has no such handling, so its exceptions reach the caller.
 */
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Application.Shared;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClients;

namespace FennoNo.RogerClient.IPCClient.RequestResponse;

internal class ServerCaller : Caller, IServerCaller
{
    private readonly ILogger<ServerCaller> _logger;

    public ServerCaller(ILogger<ServerCaller> logger, TcpClient tcpClient)
        : base(tcpClient)
    {
        _logger = logger;
    }

    public void ConfigureTenant(TenantIdentity tenantIdentity)
    {
        // The reply is discarded; only completion or an exception matters here.
        Call<object>("server/configureTenant", tenantIdentity);
    }

    public ServerInfoEventData GetServerInfo()
    {
        try
        {
            // No arguments are needed, so an empty string is sent as the payload. A request that
            // got no reply comes back empty, which reads as null.
            return Call<ServerInfoEventData>("server/getStatus", string.Empty) ?? ServerInfoEventData.Default();
        }
        catch (TimeoutException)
        {
            // Timeouts are logged without the exception object, while other failures are logged
            // with it.
            _logger.LogWarning(LogEvents.Network, "Getting server info failed");
            return ServerInfoEventData.Default();
        }
        catch (Exception e)
        {
            _logger.LogWarning(LogEvents.Network, e, "Getting server info failed");
            return ServerInfoEventData.Default();
        }
    }

    public BlobStorageTenantSettings GetBlobStorageTenantSettings()
    {
        try
        {
            // Unlike GetServerInfo, a null reply is returned as is rather than replaced by a
            // default.
            return Call<BlobStorageTenantSettings>("server/getBlobStorageTenantSettings", string.Empty);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning(LogEvents.Network, "Getting server info failed");
            return new BlobStorageTenantSettings();
        }
        catch (Exception e)
        {
            _logger.LogWarning(LogEvents.Network, e, "Getting server info failed");
            return new BlobStorageTenantSettings();
        }
    }
}
