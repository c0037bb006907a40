/*
 * Adds an access-token refresh, returning the new token as a string, to the external
 * authentication provider contract.
 */
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.Models;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Agent.Shared.Authorization.Google
{
    public interface IGoogleAuthenticationProvider : IExternalAuthenticationProvider
    {
        Task<string> RefreshAccessTokenAsync();
    }
}
