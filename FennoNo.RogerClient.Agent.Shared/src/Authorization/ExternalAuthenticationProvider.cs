/*
 * Routes authentication calls to a Google or a Microsoft provider, chosen by an
 * AuthorizationProviderType value, and keeps no state beyond the three injected dependencies. Each
 * public method switches on the type. Google and Microsoft go to the matching provider. Unknown,
 * Facebook and Twitter are only trace-logged as no-ops in the result and token methods, but they
 * throw ArgumentException in IsAvailable and SignOutAsync. Any value outside the listed cases
 * throws everywhere.
 */
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Agent.Shared.Authorization.Google;
using FennoNo.RogerClient.Agent.Shared.Authorization.Microsoft;
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;

namespace FennoNo.RogerClient.Agent.Shared.Authorization;

public class ExternalAuthenticationProvider : IAuthenticationProvider
{
    private readonly ILogger<ExternalAuthenticationProvider> _logger;
    private readonly IGoogleAuthenticationProvider _googleProvider;
    private readonly IMicrosoftAuthenticationProvider _microsoftProvider;

    public ExternalAuthenticationProvider(
        ILogger<ExternalAuthenticationProvider> logger,
        IGoogleAuthenticationProvider googleProvider,
        IMicrosoftAuthenticationProvider microsoftProvider)
    {
        _logger = logger;
        _googleProvider = googleProvider;
        _microsoftProvider = microsoftProvider;
    }

    /// <summary>
    /// Only Microsoft and Google are handled here, so Unknown, Facebook and Twitter throw, unlike
    /// in GetAuthorizationResultAsync, which tolerates them.
    /// </summary>
    public bool IsAvailable(AuthorizationProviderType providerType)
    {
        switch (providerType)
        {
            case AuthorizationProviderType.Microsoft:
                return _microsoftProvider.IsAvailable;

            case AuthorizationProviderType.Google:
                return _googleProvider.IsAvailable;

            default:
                throw new ArgumentException(nameof(providerType));
        }
    }

    /// <summary>
    /// Uses the same dispatch rules as IsAvailable. The provider's task is returned without being
    /// awaited, so its completion and any fault reach the caller directly.
    /// </summary>
    public Task SignOutAsync(AuthorizationProviderType providerType)
    {
        switch (providerType)
        {
            case AuthorizationProviderType.Microsoft:
                return _microsoftProvider.SignOut();

            case AuthorizationProviderType.Google:
                return _googleProvider.SignOut();

            default:
                throw new ArgumentException(nameof(providerType));
        }
    }

    /// <summary>
    /// Returns null when the chosen provider returns null or when the type is Unknown, Facebook or
    /// Twitter, so callers must null-check rather than expect an exception for those types.
    /// </summary>
    public async Task<RogerResponseBase<RogerAuthenticationTokensResponse>?> GetAuthorizationResultAsync(
        AuthorizationProviderType providerType,
        bool forcePromptAccount = false,
        bool silentWayOnly = false,
        int? tenantId = default)
    {
        // Stays null for the unsupported types, so null is what the method returns for them.
        RogerResponseBase<RogerAuthenticationTokensResponse>? response = null;

        switch (providerType)
        {
            case AuthorizationProviderType.Google:
                // Google receives only the tenant id, so forcePromptAccount and silentWayOnly have
                // no effect for it.
                response = await _googleProvider.GetAuthorizationResult(tenantId: tenantId);
                if (response == null)
                {
                    _logger.LogWarning(LogEvents.Authentication, "User 'Google' authentication failed");
                }
                break;

            case AuthorizationProviderType.Microsoft:
                // Microsoft is the only provider given the prompt and silent-only options.
                response = await _microsoftProvider.GetAuthorizationResult(forcePromptAccount, silentWayOnly, tenantId);
                if (response == null)
                {
                    _logger.LogWarning(LogEvents.Authentication, "User 'Microsoft' authentication failed");
                }
                break;

            case AuthorizationProviderType.Unknown:
            case AuthorizationProviderType.Facebook:
            case AuthorizationProviderType.Twitter:
                _logger.LogTrace(LogEvents.Authentication, "Unsupported provider type of external authentication: {ProviderType}", providerType);
                break;

            // A value outside every listed case, for example an undefined enum number, throws
            // instead of returning null.
            default:
                throw new ArgumentException(nameof(providerType));
        }

        return response;
    }


    /// <summary>
    /// Only Microsoft sends its tokens to the server. Google is grouped with the unsupported types
    /// here, so for Google this only writes a trace log and returns.
    /// </summary>
    public async Task SendExternalProviderTokensToServer(AuthorizationProviderType providerType)
    {
        switch (providerType)
        {
            case AuthorizationProviderType.Microsoft:
                await _microsoftProvider.SendTokensToServerAsync();

                break;

            case AuthorizationProviderType.Unknown:
            case AuthorizationProviderType.Google:
            case AuthorizationProviderType.Facebook:
            case AuthorizationProviderType.Twitter:
                _logger.LogTrace(LogEvents.Authentication, "Unsupported provider type of external authentication: {ProviderType}", providerType);
                break;

            default:
                throw new ArgumentException(nameof(providerType));
        }
    }
}
