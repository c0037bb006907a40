/*
 * Tracks the agent's current tenant identity and keeps it in line with the identity the service
 * reports over IPC. Server info arrives from three places: a ServerInfoChanged event, each IPC
 * connect and a GetBackendTenantTokens request, the last two by querying the IPC caller directly.
 * Each feeds OnServerInfoChanged, which sets or clears the identity and the token manager. Changes
 * from the desktop client authentication provider go the other way through SetTenantIdentity,
 * which pushes the identity to the service, raises TenantIdentityChanged and publishes a link
 * event. Listeners therefore see TenantIdentityChanged both from server updates and from local
 * changes.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Agent.Shared.Authorization.DesktopClient;
using FennoNo.RogerClient.Agent.Shared.Events;
using FennoNo.RogerClient.Agent.Shared.Services.Authentication;
using FennoNo.RogerClient.Application.Shared;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.RestApi;
using FennoNo.RogerClient.IPCClient.RequestResponse;

namespace FennoNo.RogerClient.Agent.Shared.Services;

public class AgentTenantManager : IAgentTenantManager, IInteractiveActionRequired
{
    private readonly ILogger<AgentTenantManager> _logger;
    private readonly IEventManager _eventManager;
    private readonly IAuthenticationManager _authenticationManager;
    private readonly IConnection _clientConnected;
    private readonly IConnection _serverInfoChanged;
    private readonly IServerCaller _ipcServerCaller;
    private readonly ITokenManager _tokenManager;

    public event EventHandler<InteractiveActionFinishedEventArgs> InteractiveActionFinished;
    public event EventHandler<TenantIdentityChangedEventArgs> TenantIdentityChanged;
    public TenantIdentity TenantIdentity { get; private set; }

    public AgentTenantManager(
        ILogger<AgentTenantManager> logger,
        IEventManager eventManager,
        IAuthenticationManager authenticationManager,
        IServerCaller ipcServerCaller,
        ITokenManager tokenManager,
        IDesktopClientAuthenticationProvider desktopClientAuthenticationProvider)
    {
        _tokenManager = tokenManager;
        _logger = logger;
        _eventManager = eventManager;
        _authenticationManager = authenticationManager;
        _ipcServerCaller = ipcServerCaller;

        _serverInfoChanged = _eventManager.Subscribe<ServerInfoChangedEventArgs>(eArgs =>
        {
            _logger.LogEvent<AgentTenantManager, ServerInfoChangedEventArgs>(LogLevel.Trace);
            OnServerInfoChanged(eArgs.ServerInfo);
        });

        _clientConnected = _eventManager.Subscribe<IpcConnectedEventData>(
            _ =>
            {
                _logger.LogEvent<AgentTenantManager, IpcConnectedEventData>(LogLevel.Trace);

                OnServerInfoChanged(_ipcServerCaller.GetServerInfo());
            }
        );

        // A request for backend tenant tokens is answered by reloading the server info, which ends
        // in a TenantIdentityChanged event.
        _eventManager.Subscribe<GetBackendTenantTokensRequestEventData>(e =>
        {
            _logger.LogEvent<AgentTenantManager, GetBackendTenantTokensRequestEventData>(LogLevel.Trace);
            GetBackendTenantInfo();
        });


        // Subscribe to token changes
        desktopClientAuthenticationProvider.TenantIdentityChanged += (sender, e) =>
        {
            _logger.LogEvent<AgentTenantManager, TenantIdentityChangedEventArgs>(LogLevel.Trace);
            SetTenantIdentity(e.TenantIdentity);
        };
        // Only tenant tokens replace the token in the current identity; tokens for other
        // references are ignored here.
        desktopClientAuthenticationProvider.TokenChanged += (sender, e) =>
        {
            _logger.LogEvent<AgentTenantManager, TokenChangedEventArgs>(LogLevel.Trace);
            //Application and roger service tokens are reset when tenant is changed and moved to started state.
            //This is a work around, we cannot change tenant in desktopClientAuthenticationProvider because it does not handle the service clients.
            if (e.Reference == Reference.Tenant)
            {
                ChangeTokenInCurrentTenantIdentity(e.Token);
            }
        };
    }


    /// <summary>
    /// Swaps only the token and keeps the profile; when there is no current identity, or the token
    /// belongs to a different tenant id, nothing changes.
    /// </summary>
    private void ChangeTokenInCurrentTenantIdentity(Token token)
    {
        if (TenantIdentity == null)
        {
            return;
        }

        if (TenantIdentity.Token.TenantId != token.TenantId)
        {
            return;
        }

        //Recreate to invoke event
        var newTenantIdentity = new TenantIdentity
        {
            TenantProfile = TenantIdentity.TenantProfile,
            Token = token
        };
        SetTenantIdentity(newTenantIdentity);
    }

    public void SetTenantIdentity(TenantIdentity tenantIdentity)
    {
        // Equal values return before anything is sent, so a repeated identity neither reconfigures
        // the service nor raises the change or link event.
        if (TenantIdentity.HasEqualValues(TenantIdentity, tenantIdentity))
        {
            return;
        }

        // The service is configured before the property and listeners change, so
        // TenantIdentityChanged handlers see an identity that has already been sent over IPC.
        _ipcServerCaller.ConfigureTenant(tenantIdentity);
        TenantIdentity = tenantIdentity;
        TenantIdentityChanged?.Invoke(this, new TenantIdentityChangedEventArgs(tenantIdentity));


        // Not awaited; with a null identity the link event carries a null profile and a null
        // token.
        _eventManager.PublishAsync(new LinkTenantEventData(tenantIdentity?.TenantProfile, tenantIdentity?.Token));
    }


    /// <summary>
    /// Invalidates the tenant token and clears the identity, which itself configures a null tenant,
    /// raises the change event and publishes a link event with nulls. It then publishes the unlink
    /// event and reloads the server info, which may set the identity again if the service still
    /// reports a configured tenant.
    /// </summary>
    public async Task UnsetTenantAsync()
    {
        await _tokenManager.InvalidateTokenAsync(Reference.Tenant);
        SetTenantIdentity(null);
        TenantIdentity = null;

        await _eventManager.PublishAsync(new UnlinkTenantEventData());

        OnServerInfoChanged(_ipcServerCaller.GetServerInfo());
    }


    public void GetBackendTenantInfo()
    {
        _logger.LogInformation(LogEvents.TenantManager, "Getting tenant info from service");
        OnServerInfoChanged(_ipcServerCaller.GetServerInfo());
    }

    /// <summary>
    /// Any state other than TenantConfigured clears the identity and all tokens. TenantConfigured
    /// with a null identity keeps the current one. The change event always fires, even when nothing changed, so
    /// listeners refresh.
    /// </summary>
    private void OnServerInfoChanged(ServerInfoEventData serverInfo)
    {
        _logger.LogInformation(LogEvents.TenantManager,
            "AgentTenantManager tenant changed | State={State},TenancyName={TenancyName},TenantName={}",
            serverInfo?.State, serverInfo?.TenantIdentity?.TenantProfile?.TenancyName,
            serverInfo?.TenantIdentity?.TenantProfile?.Name);

        if (serverInfo.State != AuthenticationState.TenantConfigured)
        {
            TenantIdentity = null;
            _tokenManager.Reset();
        }
        else if (serverInfo.TenantIdentity != null)
        {
            // Assigned directly rather than through SetTenantIdentity, so nothing is sent back to
            // the service and no link event is published.
            TenantIdentity = serverInfo.TenantIdentity;

            _tokenManager.AddToken(TenantIdentity.Token, Reference.Tenant, true);
        }
        //fire event to see changes even with the same tenant identity
        TenantIdentityChanged?.Invoke(this, new TenantIdentityChangedEventArgs(TenantIdentity));
    }
}
