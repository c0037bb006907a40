/*
 * Logger extension that turns a response envelope into a pass or fail result, logging an error
 * under the given event id for each failure.
 */
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto;

namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Extensions;

public static class RogerResponseLoggerExtensions
{
    public static bool VerifyResponse<TResponseType>(this ILogger logger, EventId eventId, RogerResponseBase<TResponseType> response, string message)
    {
        if (response == null)
        {
            logger.LogError(eventId, message);
            return false;
        }

        // A successful envelope returns true without logging, even if it also carries an error.
        if (response.Success)
        {
            return true;
        }

        // Example: message "Upload failed" with error message "Quota" logs "Upload failed with
        // message: 'Quota'"; a failed envelope with no message logs the bare text below.
        if (!string.IsNullOrEmpty(response.Error?.Message))
        {
            logger.LogError(eventId, message + " with message: '{message}'", response.Error.Message);
            return false;
        }

        logger.LogError(eventId, message);
        return false;
    }
}
