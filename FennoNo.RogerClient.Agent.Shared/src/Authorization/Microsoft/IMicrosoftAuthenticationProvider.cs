/*
 * Extends the external authentication provider contract with an access-token refresh that returns
 * the token as a string.
 */
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.Models;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Agent.Shared.Authorization.Microsoft
{
    public interface IMicrosoftAuthenticationProvider : IExternalAuthenticationProvider
    {
        Task<string> RefreshAccessTokenAsync();
    }
}
