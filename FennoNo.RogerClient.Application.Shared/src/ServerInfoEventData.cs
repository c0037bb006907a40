/*
 * Immutable snapshot of the server connection: online flag, authentication state and tenant.
 */
using FennoNo.RogerClient.Application.Shared.Models;

namespace FennoNo.RogerClient.Application.Shared
{
    public class ServerInfoEventData
    {
        public ServerInfoEventData(bool online, AuthenticationState state, TenantIdentity tenantIdentity)
        {
            Online = online;
            State = state;
            TenantIdentity = tenantIdentity;
        }

        public bool Online { get;  }

        public AuthenticationState State { get; }

        public TenantIdentity TenantIdentity { get; }

        /// <summary>
        /// Returns a copy with only the online flag changed; this instance is left as it is.
        /// </summary>
        public ServerInfoEventData GoOffline()
        {
            return new ServerInfoEventData(false, State, TenantIdentity);
        }

        public ServerInfoEventData GoOnline()
        {
            return new ServerInfoEventData(true, State, TenantIdentity);
        }

        /// <summary>
        /// Starting state with no tenant and NotConfigured authentication; DefaultOnline differs
        /// only in being online.
        /// </summary>
        public static ServerInfoEventData Default()
        {
            return new ServerInfoEventData(false, AuthenticationState.NotConfigured, null);
        }

        public static ServerInfoEventData DefaultOnline()
        {
            return new ServerInfoEventData(true, AuthenticationState.NotConfigured, null);
        }
    }
}
