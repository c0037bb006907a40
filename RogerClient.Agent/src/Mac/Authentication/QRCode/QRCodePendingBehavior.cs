/*
 * Polls the token endpoint with a device code until QR sign-in reaches an outcome.
 * StartPollingAsync wraps GetTokenAsync in three retry policies. All three wait the same
 * caller-given interval and retry without limit. GetTokenAsync turns a success body into a Success
 * response, a pending or slow_down error into null, and any other error body into an Error
 * response. A null result is retried, so the call ends only with a non-null response or when the
 * cancellation token is cancelled.
 */
using FennoNo.RogerClient.Agent.Models;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.RestApi;
using FennoNo.RogerClient.Application.Shared.RestApi.Authentication;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Polly;
using Polly.Retry;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace RogerClient.Agent.Mac.Authentication.QRCode;

public class QRCodePendingBehavior
{
    private ILogger _logger;
    private readonly AuthenticationApi _authenticationApi;
    private object _model;

    public QRCodePendingBehavior(ILogger logger, AuthenticationApi authenticationApi)
    {
        _logger = logger;
        _authenticationApi = authenticationApi;
    }

    public static QRCodePendingBehavior Attach(object model, ILogger logger, AuthenticationApi authenticationApi)
    {
        var behavior = new QRCodePendingBehavior(logger, authenticationApi);
        behavior.ReAttach(model);
        return behavior;
    }

    private void ReAttach(object model)
    {
        _model = model;
    }

    /// <summary>
    /// Example: rateLimitInSeconds = 5 makes every retry wait 5 seconds before GetTokenAsync runs
    /// again, whichever policy triggered it.
    /// </summary>
    public async Task<TokenResponse> StartPollingAsync(string deviceCode, Reference reference, int rateLimitInSeconds, CancellationToken cancellation = default)
    {
        var request = new TokenRequest(deviceCode, reference);
        var interval = TimeSpan.FromSeconds(rateLimitInSeconds);

        // Retry on any exception
        AsyncRetryPolicy<TokenResponse> httpRetry = Policy<TokenResponse>
            .Handle<Exception>()
            .WaitAndRetryForeverAsync(
                _ => interval,
                (context, nextDuration) =>
                {
                    // Cancellation shows up as TaskCanceledException, which is kept out of the
                    // warning log but is still handled by this policy.
                    if (context.Exception is TaskCanceledException)
                    {
                        return;
                    }

                    _logger.LogWarning(LogEvents.QrCode, context.Exception, "Polling token failed");
                });

        // Retry when the response could not be deserialized
        AsyncRetryPolicy<TokenResponse> deserializeRetry = Policy<TokenResponse>
            .Handle<JsonSerializationException>()
            .WaitAndRetryForeverAsync(
                _ => interval,
                (context, nextDuration) =>
                {
                    _logger.LogError(LogEvents.QrCode, context.Exception, "Serialize exception");
                });

        // Retry when response is null, the authorization is still pending
        AsyncRetryPolicy<TokenResponse> resultNullRetry = Policy
            .HandleResult<TokenResponse>(result => result == null)
            .WaitAndRetryForeverAsync(
                _ => interval,
                (context, nextDuration) =>
                {
                    _logger.LogDebug(LogEvents.QrCode, "Pending QR code");
                });

        // WrapAsync lists policies outermost first. resultNullRetry sees each result first. A
        // JsonSerializationException is retried by deserializeRetry before httpRetry can see it.
        // httpRetry takes every other exception.
        var response =
            await Policy.WrapAsync(httpRetry, deserializeRetry, resultNullRetry)
                .ExecuteAsync(_ => GetTokenAsync(request, cancellation), cancellation);

        // Token is null when polling ended on a non-pending error response, so the expiry is
        // logged as null in that case.
        _logger.LogTrace(LogEvents.QrCode, "QR code authentication success | AccessTokenExpireAt={AccessTokenExpireAt}", response?.Token?.GetExpireAt());
        return response;
    }

    private async Task<TokenResponse> GetTokenAsync(TokenRequest request, CancellationToken cancellation)
    {
        var httpResponse = await _authenticationApi.GetTokenAsync(request, cancellation);
        var jsonBody = await httpResponse.Content.ReadAsStringAsync(cancellation);

        if (httpResponse.IsSuccessStatusCode)
        {
            return OnSuccessResponse(jsonBody);
        }

        // A pending or slow_down error maps to null, so the null-result policy waits and polls
        // again, and the Error response built in the out parameter is dropped; slow_down waits the
        // same interval as pending.
        if (OnErrorResponse(jsonBody, out var result))
        {
            return null;
        }

        return result;
    }

    private TokenResponse OnSuccessResponse(string jsonBody)
    {
        // A success body carries the token under a top-level "result" property.
        var result = JObject.Parse(jsonBody)["result"];
        var token = JsonConvert.DeserializeObject<Token>(result.ToString());
        return new TokenResponse
        {
            Token = token,
            State = TokenResponseState.Success
        };
    }

    private bool OnErrorResponse(string jsonBody, out TokenResponse tokenResponse)
    {
        // An error body carries its details under a top-level "error" property; the returned bool
        // depends only on its Message.
        var result = JObject.Parse(jsonBody)["error"];
        var errorToken = JsonConvert.DeserializeObject<ErrorTokenResponse>(result.ToString());

        tokenResponse = new TokenResponse
        {
            State = TokenResponseState.Error,
            ErrorResponse = errorToken
        };

        return errorToken?.Message is "authorization_pending" or "slow_down";
    }
}
