using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using FennoNo.RogerClient.Application.Shared.Logging;
using System.Text.Json;

namespace FennoNo.RogerClient.Agent.Shared.Authorization.Microsoft;
internal static class MsalHelper {
    /// <summary>
    /// A user-cancelled sign-in is logged with its message only; other MSAL errors are logged with
    /// the full exception.
    /// </summary>
    public static void HandleMsalException(ILogger logger, MsalException ex, string message) {
        if (ex.ErrorCode == "authentication_canceled") {
            logger.LogWarning(LogEvents.Authentication, message + ": " + ex.Message);
            return;
        }
        logger.LogWarning(LogEvents.Authentication, ex, message);
    }

    /// <summary>
    /// Gets the refresh token using the <see cref="MsalCacheHelper"/>
    /// and loading the internal Cache as a Json document.
    /// </summary>
    /// <param name="logger">The logger.</param>
    /// <param name="msalCacheHelper">The msal cache helper.</param>
    /// <returns>Returns the refresh token if found, otherwise string empty</returns>
    public static string GetRefreshToken(ILogger logger, MsalCacheHelper? msalCacheHelper) {
        string refreshToken = string.Empty;
        try {
            if (msalCacheHelper != null) {
                byte[] data = msalCacheHelper.LoadUnencryptedTokenCache();
                string json = Encoding.UTF8.GetString(data);

                logger.LogInformation(LogEvents.Login, "Loading cache details");

                // Use the JsonDocument from extension
                using (JsonDocument doc = JsonDocument.Parse(json)) {
                    var root = doc.RootElement;

                    // 1️⃣ RefreshToken node
                    if (root.TryGetProperty("RefreshToken", out var refreshTokensElement)) {
                        // When the cache holds several refresh tokens, the last entry with a
                        // "secret" wins, so the result depends on the cache's key order.
                        foreach (var refreshTokenEntry in refreshTokensElement.EnumerateObject()) {
                            // 2️⃣ each node keyed by the cached account, client and authority
                            var tokenGroup = refreshTokenEntry.Value;

                            if (tokenGroup.TryGetProperty("secret", out var secretProp)) {
                                logger.LogTrace(LogEvents.Login, "Refresh token found!");
                                refreshToken = secretProp.GetString() ?? string.Empty;
                            }
                            else {
                                logger.LogTrace(LogEvents.Login, "Refresh token not found!");
                            }
                        }
                    }
                }
            }
            else {
                logger.LogInformation(LogEvents.Login, "Token cache file not found!");
            }
        }
        catch (Exception ex) {
            logger.LogError(LogEvents.Login, "Error while loading token cache | Error={Error}", ex.Message);
        }

        return refreshToken;
    }
}
