/*
 * Picks the access token that cloud storage calls should use for the session's authorization
 * provider. Microsoft, Google and FennoNo/Qr sessions each read a cached token from the token
 * manager and refresh it in their own way; every other provider gets no token. An empty string is
 * the single "no token" result, whether the cause is an unsupported provider, no stored token, a
 * refresh that yields nothing, or an exception.
 */
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Agent.Shared.Authorization.Google;
using FennoNo.RogerClient.Agent.Shared.Authorization.Microsoft;
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.RestApi;
using System;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Agent.Shared.Services.CloudStorage
{
    public class AgentCloudStorageCredentialsManager
    {
        private readonly ILogger _logger;
        private readonly ITokenManager _tokenManager;
        private readonly IMicrosoftAuthenticationProvider _microsoftProvider;
        private readonly IGoogleAuthenticationProvider _googleAuthenticationProvider;

        public AgentCloudStorageCredentialsManager(
      ILogger<AgentCloudStorageCredentialsManager> logger,
      ITokenManager tokenManager,
      IMicrosoftAuthenticationProvider microsoftProvider,
      IGoogleAuthenticationProvider googleAuthenticationProvider)
        {
            _logger = logger;
            _tokenManager = tokenManager;
            _microsoftProvider = microsoftProvider;
            _googleAuthenticationProvider = googleAuthenticationProvider;
        }

        /// <summary>
        /// Callers never see an exception from this method. They should treat an empty string as
        /// "no usable token" and not as a valid bearer value.
        /// </summary>
        public async Task<string> GetAccessToken(AuthorizationProviderType authorizationProviderType)
        {
            try
            {
                switch (authorizationProviderType)
                {
                    case AuthorizationProviderType.Microsoft:
                        return await GetMicrosoftAccessTokenAsync();
                    case AuthorizationProviderType.Google:
                        return await GetGoogleAccessTokenAsync();
                    // FennoNo and Qr sessions share the RogerUser token.
                    case AuthorizationProviderType.FennoNo:
                    case AuthorizationProviderType.Qr:
                        return await GetMyQorQrAccessTokenAsync();
                    // Other providers and Unknown have no cloud token and return an empty string.
                    default:
                        return string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the failure is turned into the same
                // empty result as "no token".
                _logger.LogError(LogEvents.JobsCloudStorage, "Error while getting the user's access token to OneDrive | Error={Error}", ex.Message);
                return string.Empty;
            }
        }

        private async Task<string> GetMicrosoftAccessTokenAsync()
        {
            // With no stored RogerAzure token this returns empty without trying a refresh. A
            // refresh happens only when a stored token exists and IsValid reports false.
            var token = _tokenManager.GetToken(Reference.RogerAzure);
            if (token != null && !token.IsValid())
            {
                // The Microsoft provider's refresh result is returned as it is, so an empty or
                // null result from it flows straight to the caller.
                return await _microsoftProvider.RefreshAccessTokenAsync();
            }
            return token?.AccessToken ?? string.Empty;
        }

        private async Task<string> GetGoogleAccessTokenAsync()
        {
            // Unlike the other paths, Google always tries a refresh first. The cached RogerGoogle
            // token is only a fallback, used when the refresh yields null or an empty string.
            var newToken = await _googleAuthenticationProvider.RefreshAccessTokenAsync();
            if (!string.IsNullOrEmpty(newToken))
            {
                return newToken;
            }
            return _tokenManager.GetToken(Reference.RogerGoogle)?.AccessToken ?? string.Empty;
        }

        private async Task<string> GetMyQorQrAccessTokenAsync()
        {
            var token = _tokenManager.GetToken(Reference.RogerUser);
            if (token != null && !token.IsValid())
            {
                // Here the refresh goes through the token manager itself rather than through an
                // authentication provider. A null result becomes an empty string.
                var newToken = await _tokenManager.RefreshTokenAsync(Reference.RogerUser);
                return newToken?.AccessToken ?? string.Empty;
            }
            return token?.AccessToken ?? string.Empty;
        }
    }
}
