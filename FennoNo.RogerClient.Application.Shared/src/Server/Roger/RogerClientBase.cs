/*
 * Base for Roger server HTTP clients that turns HttpResponseMessage objects into DTOs or response
 * envelopes, logging failures under LogEvents.Roger. ValidateResponse classifies the status code
 * first and supplies a canned error envelope. The TryGet methods then read the body as a string
 * and deserialize it with Newtonsoft.Json, reporting through a success flag. WithExceptionHandler
 * wraps a whole call so that any exception is logged with its request path and becomes a default
 * result.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto;
using Newtonsoft.Json;

namespace FennoNo.RogerClient.Application.Shared.Server.Roger;

public abstract class RogerClientBase
{
    public RogerClientBase(ILogger logger)
    {
        Logger = logger;
    }

    public ILogger Logger { get; }

    /// <summary>
    /// Catches every exception thrown by action, cancellations included, and returns
    /// default(TResponse): null for reference types, and for a tuple such as (bool, T) a value
    /// whose flag is false.
    /// </summary>
    protected async Task<TResponse> WithExceptionHandler<TResponse>(string requestPath, Func<Task<TResponse>> action)
    {
        try
        {
            return await action();
        }
        catch (Exception e)
        {
            Logger.LogError(LogEvents.Roger, e, "Unexpected error during Roger server call | RequestPath={RequestPath}", requestPath);
            return default;
        }
    }

    /// <summary>
    /// A failed status still has its body read and parsed into TResponse, so a server error body
    /// reaches the caller; the envelope from ValidateResponse is dropped. Malformed JSON throws
    /// from DeserializeObject, and an empty body yields null.
    /// </summary>
    protected async Task<(bool Success, TResponse Response, string RawContent)> TryGetDtoWithContent<TResponse>(HttpResponseMessage response, string requestPath)
    {
        if (!ValidateResponse<TResponse>(response, requestPath, out _))
        {
            var content = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<TResponse>(content);

            return (false, result, content);
        }

        var responseString = await response.Content.ReadAsStringAsync();
        var dto = JsonConvert.DeserializeObject<TResponse>(responseString);

        return (true, dto, responseString);
    }

    /// <summary>
    /// Same as TryGetDtoWithContent without the raw text; the flag reports the status check, not
    /// whether parsing produced a value.
    /// </summary>
    protected async Task<(bool Success, TResponse Response)> TryGetDto<TResponse>(HttpResponseMessage response, string requestPath)
    {
        if (!ValidateResponse<TResponse>(response, requestPath, out _))
        {
            var content = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<TResponse>(content);

            return (false, result);
        }

        var responseString = await response.Content.ReadAsStringAsync();
        var dto = JsonConvert.DeserializeObject<TResponse>(responseString);

        return (true, dto);
    }

    /// <summary>
    /// The flag is false on any failed status. On a 2xx it only tells whether an envelope was read,
    /// so a 200 whose envelope has Success false still returns true. Example: a 503 with an HTML
    /// page gives (false, an envelope with message "Roger server unavailable").
    /// </summary>
    protected async Task<(bool Success, RogerResponseBase<TResponse> response)> TryGetRogerDto<TResponse>(HttpResponseMessage response, string requestPath)
    {
        if (!ValidateResponse<TResponse>(response, requestPath, out var error))
        {
            // A server-supplied error envelope takes priority over the canned error from
            // ValidateResponse. The canned error is used when the body holds no envelope.
            var (success, errorResponse) = await TryDeserializeRogerContentAsync<TResponse>(response);
            return (false, success ? errorResponse : error);
        }

        var (successResponse, responseValue) = await TryDeserializeRogerContentAsync<TResponse>(response);

        // The flag mirrors whether an envelope was read. When it is false, the shared EmptySuccess
        // instance stands in for the missing body.
        return (successResponse, successResponse ? responseValue : RogerResponseBase<TResponse>.EmptySuccess);
    }

    /// <summary>
    /// Only JsonException is caught; other failures, such as errors while reading the content,
    /// propagate to the caller.
    /// </summary>
    protected async Task<(bool Success, RogerResponseBase<TResponse> response)> TryDeserializeRogerContentAsync<TResponse>(HttpResponseMessage response)
    {
        var content = await response.Content.ReadAsStringAsync();
        try
        {
            var result = JsonConvert.DeserializeObject<RogerResponseBase<TResponse>>(content);

            // The flag means that the body parsed into an envelope; an empty body gives none.
            return (result != null, result);
        }
        catch (JsonException)
        {
            // An error page in HTML or plain text holds no envelope either.
            return (false, null);
        }
    }

    /// <summary>
    /// Checks in order: any 2xx passes with error null; 401, 403 and 503 each log a warning with
    /// the request path and get their own envelope; anything else, such as 404, logs the status
    /// code without the path and gets EmptyError. Only the 401 envelope has UnAuthorizedRequest
    /// set.
    /// </summary>
    protected bool ValidateResponse<TResponse>(HttpResponseMessage response, string requestPath, out RogerResponseBase<TResponse> error)
    {
        error = null;
        if (response.IsSuccessStatusCode)
        {
            return true;
        }

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            Logger.LogWarning(LogEvents.Roger, "Client or user authorization error | RequestPath={RequestPath}", requestPath);
            error = RogerResponseBase<TResponse>.EmptyUnAuthorized;

            return false;
        }

        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            Logger.LogWarning(LogEvents.Roger, "Client does not have permission to call Roger server API | RequestPath={RequestPath}", requestPath);
            error = RogerResponseBase<TResponse>.CreateWithError("Client does not have permission to call Roger server API");

            return false;
        }

        if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
        {
            Logger.LogWarning(LogEvents.Roger, "Roger server is not available | RequestPath={RequestPath}", requestPath);
            error = RogerResponseBase<TResponse>.CreateWithError("Roger server unavailable");

            return false;
        }

        Logger.LogWarning(LogEvents.Roger, "Request to Roger server failed | StatusCode={StatusCode}", response.StatusCode);
        error = RogerResponseBase<TResponse>.EmptyError;

        return false;
    }
}
