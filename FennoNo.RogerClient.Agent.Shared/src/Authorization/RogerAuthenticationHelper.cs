/*
 * Extension methods on a Roger token response that decide whether an external sign-in succeeded,
 * log the outcome, and format the error text.
 */
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;

namespace FennoNo.RogerClient.Agent.Shared.Authorization;

internal static class RogerAuthenticationHelper
{
    public static bool EnsureRogerUserAuthenticated(this RogerResponseBase<RogerAuthenticationTokensResponse>? response, ILogger logger)
    {
        // A null response, a null Result, or a false Success each count as failure, even when
        // Result is present.
        if (response?.Result == null || response.Success == false)
        {
            logger.LogWarning(LogEvents.Authentication, "User external authentication flow doesn't finished successfuly | Error={Error}, Details={Details}", response?.Error?.Message, response?.Error?.Details);

            return false;
        }

        var rogerTokens = response.Result!;
        // Token validity is only logged and does not change the return value.
        logger.LogInformation(LogEvents.Login, "Roger tokens acquired successfuly | AccessTokenValid={AccessTokenValid}, RefreshTokenValid={RefreshTokenValid}", rogerTokens.AccessToken.IsRogerTokenValid(logger, LogEvents.Login),
            rogerTokens.RefreshToken.IsRogerTokenValid(logger, LogEvents.Login));

        return true;
    }

    public static string GetErrorMessage(this RogerResponseBase<RogerAuthenticationTokensResponse>? response)
    {
        // With a null response or a null Error, the result is just "; ".
        return response?.Error?.Message + "; " + response?.Error?.Details;
    }
}
