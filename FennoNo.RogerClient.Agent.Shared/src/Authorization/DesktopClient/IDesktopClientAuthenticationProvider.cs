/*
 * Contract for signing a desktop client in for a tenant, reading the user profile and refreshing a
 * token. Its events report changed tokens, tenant identities and user profiles to subscribers.
 */
using FennoNo.RogerClient.Agent.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.RestApi;
using System;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Agent.Shared.Authorization.DesktopClient
{
    public interface IDesktopClientAuthenticationProvider
    {
        event EventHandler<UserProfileChangedEventArgs> UserProfileChanged;
        event EventHandler<TenantIdentityChangedEventArgs> TenantIdentityChanged;
        event EventHandler<TokenChangedEventArgs> TokenChanged;

        Task<bool> AuthenticateDesktopClientByRogerUserAsync(Token rogerUserToken, int tenantId, TenantIdentity currentTenantIdentity);
        Task<UserProfile> GetAndUpdateUserProfileAsync();
        Task<Token> RefreshTokenAsync(Token token, Reference reference);
    }
}
