/*
 * Wraps file, network, JSON and cryptographic work in Polly policies so that failures are logged
 * and then turned into a false success flag or a retried call. The file helpers build one fallback
 * policy per exception type and nest them with Policy.Wrap. The innermost handler that matches
 * logs once and returns its fallback, so the outer handlers then see a normal result. The retry
 * builders log inside their exception predicates and leave it to Polly to rethrow after the last
 * attempt. Private logger extensions at the end hold the message templates, each tagged with the
 * caller's EventId and, for file cases, the path.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using Polly;
using Polly.Retry;

namespace FennoNo.RogerClient.Application.Shared.Helpers;

public static class ExceptionHandlersHelper
{
    /// <summary>
    /// Runs action and returns true when it completes normally. Any exception ends as false: the
    /// specific fallbacks catch the known file errors, and genericHandler, which matches every
    /// Exception, catches the rest, so failures of action do not propagate. HandleInner also
    /// matches when the listed type is nested in the thrown exception as an inner exception.
    /// </summary>
    public static bool HandleFileExceptions(string filePath, ILogger logger, EventId eventId, Action action)
    {
        var unauthorizedAccessHandler = Policy<bool>
            .HandleInner<UnauthorizedAccessException>()
            .Fallback(false, context => { logger.LogUnauthorizedAccess(eventId, filePath); });

        var securityExceptionHandler = Policy<bool>
            .HandleInner<SecurityException>()
            .Fallback(false, context => { logger.LogSecurityException(eventId, filePath); });

        var fileNotFoundHandler = Policy<bool>
            .HandleInner<FileNotFoundException>()
            .Fallback(false, context => { logger.LogFileNotFound(eventId, filePath); });

        var directoryNotFoundHandler = Policy<bool>
            .HandleInner<DirectoryNotFoundException>()
            .Fallback(false, context => { logger.LogDirectoryNotFound(eventId, filePath); });

        var iOExceptionHandler = Policy<bool>
            .HandleInner<IOException>()
            .Fallback(false, context => { logger.LogIOException(eventId, filePath, context.Exception as IOException); });

        // Matches every exception, so it has to stay outermost; placed further in, it would catch
        // the file errors first and log them with the generic message.
        var genericHandler = Policy<bool>
            .HandleInner<Exception>()
            .Fallback(false, context => { logger.LogWarning(eventId, context.Exception, "Error | File={File}", filePath); });

        var pathToLongHandler = Policy<bool>
            .HandleInner<PathTooLongException>()
            .Fallback(false, context => { logger.LogLongPath(eventId, filePath); });

        var notSupportedHandler = Policy<bool>
            .HandleInner<NotSupportedException>()
            .Fallback(false, context => { logger.LogInvalidPath(eventId, filePath); });

        // In Policy.Wrap the first policy is the outermost and the last is the innermost. A thrown
        // exception reaches the specific handlers first, IOException after its subtypes and
        // genericHandler last.
        return Policy.Wrap(genericHandler, iOExceptionHandler, unauthorizedAccessHandler, securityExceptionHandler, fileNotFoundHandler,
            directoryNotFoundHandler, pathToLongHandler, notSupportedHandler)
            .Execute(() =>
            {
                // If action throws, return true is skipped and the innermost matching fallback
                // supplies false instead.
                action();
                return true;
            });
    }

    /// <summary>
    /// Returns (true, result) only when action returns a value that differs from defaultResult; an
    /// equal result or any exception gives (false, defaultResult). Example with int and default 0:
    /// returning 5 gives (true, 5), returning 0 gives (false, 0) with no log entry, and throwing
    /// FileNotFoundException gives (false, 0) and logs the file-not-found message.
    /// </summary>
    public static (bool Success, TResult Result) HandleFileResultExceptions<TResult>(string filePath,
        ILogger logger,
        EventId eventId,
        Func<TResult> action,
        TResult defaultResult = default)
    {
        var genericHandler = Policy<(bool Success, TResult Result)>
            .HandleInner<Exception>()
            .Fallback((false, defaultResult), context => { logger.LogWarning(eventId, context.Exception, "Error | File={File}", filePath); });

        // Equals here is the static object.Equals, so a null result against a null default counts
        // as a match and a reference-type action returning null yields Success false. This
        // fallback has no log callback.
        var resultHandler = Policy.HandleResult<(bool Success, TResult Result)>(x=> Equals(x.Result, defaultResult))
            .Fallback((false, defaultResult));

        // New policies on each call, bound to this filePath and defaultResult.
        var policiesArray = GetFileHandlePolicies(filePath, logger, eventId, defaultResult);

        // resultHandler is innermost, so it checks the raw result before any exception fallback
        // sees the call. genericHandler is outermost, behind the file-specific policies.
        ISyncPolicy<(bool Success, TResult Result)>
            [] allPolicies =
            [
                genericHandler,
                ..policiesArray,
                resultHandler
            ];

        return Policy.Wrap(allPolicies)
            .Execute(() => (true, action()));
    }

    /// <summary>
    /// Each predicate logs and returns true, so every matching failure is logged, including the
    /// last one, which Polly rethrows after retryCount retries; the first predicate whose type
    /// matches does the logging. sleepDurationProvider receives the retry number starting at 1, so
    /// with GetRetryExponentialStrategy and retryCount 3 the waits are 2, 4 and 8 seconds across
    /// four attempts. Exceptions of other types are not retried and pass straight through.
    /// </summary>
    public static IAsyncPolicy GetRetryCommunicationPolicies(ILogger logger, EventId eventId, int retryCount,
        Func<int, TimeSpan> sleepDurationProvider)
    {
        return Policy.HandleInner<SocketException>(e =>
            {
                logger.LogSocketException(eventId);

                return true;
            })
            .OrInner<WebException>(e =>
            {
                logger.LogWebException(eventId);

                return true;
            })
            .OrInner<HttpRequestException>(e =>
            {
                logger.LogHttpRequestException(eventId);

                return true;
            })
            .OrInner<TimeoutException>(e =>
            {
                logger.LogTimeoutException(eventId);

                return true;
            })
            .OrInner<NetworkInformationException>(e =>
            {
                logger.LogNetworkInformationException(eventId);

                return true;
            })
            .WaitAndRetryAsync(retryCount, sleepDurationProvider);
    }

    /// <summary>
    /// Same exception set and logging as the non-generic overload, typed for calls returning
    /// TResult; only exceptions trigger a retry, never a returned value.
    /// </summary>
    public static IAsyncPolicy<TResult> GetRetryCommunicationPolicies<TResult>(ILogger logger, EventId eventId,
        int retryCount, Func<int, TimeSpan> sleepDurationProvider)
    {
        return Policy<TResult>.HandleInner<SocketException>(e =>
            {
                logger.LogSocketException(eventId);

                return true;
            })
            .OrInner<WebException>(e =>
            {
                logger.LogWebException(eventId);

                return true;
            })
            .OrInner<HttpRequestException>(e =>
            {
                logger.LogHttpRequestException(eventId);

                return true;
            })
            .OrInner<TimeoutException>(e =>
            {
                logger.LogTimeoutException(eventId);

                return true;
            })
            .OrInner<NetworkInformationException>(e =>
            {
                logger.LogNetworkInformationException(eventId);

                return true;
            })
            .WaitAndRetryAsync(retryCount, sleepDurationProvider);
    }

    /// <summary>
    /// Fallback for Newtonsoft.Json failures, thrown directly or nested as inner exceptions: it
    /// logs a fixed message without the exception object and returns (false, defaultResult). It
    /// runs nothing itself; callers wrap their own work with it.
    /// </summary>
    public static ISyncPolicy<(bool Success, TResult Result)> GetSerializationPolicies<TResult>(ILogger logger,
        EventId eventId, TResult defaultResult = default)
    {
        return Policy<(bool Success, TResult Result)>
            .HandleInner<JsonSerializationException>()
            .OrInner<JsonReaderException>()
            .OrInner<JsonWriterException>()
            .OrInner<JsonException>()
            .Fallback((false, defaultResult),
                context => { logger.LogSerializationException(eventId); });
    }

    /// <summary>
    /// Turns a CryptographicException, thrown or nested, into (false, defaultResult) and logs it
    /// with the exception attached.
    /// </summary>
    public static ISyncPolicy<(bool Success, TResult Result)> GetCryptoPolicies<TResult>(ILogger logger, EventId eventId,
        TResult defaultResult = default)
    {
        return Policy<(bool Success, TResult Result)>
            .HandleInner<CryptographicException>()
            .OrInner<CryptographicException>()
            .Fallback((false, defaultResult),
                context => { logger.LogCryptographicException(eventId, context.Exception as CryptographicException); });
    }

    /// <summary>
    /// Returns a new array of fallback policies, one per file exception type. Each one logs the
    /// file path and yields (false, defaultResult). Callers can splice the array into their own
    /// wrap; IOException comes first, outside its subtypes.
    /// </summary>
    public static ISyncPolicy<(bool Success, TResult Result)>[] GetFileHandlePolicies<TResult>(string filePath,
        ILogger logger,
        EventId eventId,
        TResult defaultResult = default)
    {
        // The order matters for any caller that wraps the array: an IOException handler placed
        // inside its subtypes would catch FileNotFound, DirectoryNotFound and PathTooLong before
        // their own handlers could log them.
        return
        [
            Policy<(bool Success, TResult Result)>
                .HandleInner<IOException>()
                .Fallback((false, defaultResult),
                    context => { logger.LogIOException(eventId, filePath, context.Exception as IOException); }),
            Policy<(bool Success, TResult Result)>
                .HandleInner<UnauthorizedAccessException>()
                .Fallback((false, defaultResult), context => { logger.LogUnauthorizedAccess(eventId, filePath); }),
            Policy<(bool Success, TResult Result)>
                .HandleInner<SecurityException>()
                .Fallback((false, defaultResult), context => { logger.LogSecurityException(eventId, filePath); }),
            Policy<(bool Success, TResult Result)>
                .HandleInner<FileNotFoundException>()
                .Fallback((false, defaultResult), context => { logger.LogFileNotFound(eventId, filePath); }),
            Policy<(bool Success, TResult Result)>
                .HandleInner<DirectoryNotFoundException>()
                .Fallback((false, defaultResult), context => { logger.LogDirectoryNotFound(eventId, filePath); }),
            Policy<(bool Success, TResult Result)>
                .HandleInner<PathTooLongException>()
                .Fallback((false, defaultResult), context => { logger.LogLongPath(eventId, filePath); }),
            Policy<(bool Success, TResult Result)>
                .HandleInner<NotSupportedException>()
                .Fallback((false, defaultResult), context => { logger.LogInvalidPath(eventId, filePath); })
        ];
    }

    /// <summary>
    /// Retries only on IOException, logging each failure, with waits taken from
    /// GetRetryExponentialStrategy. There is no fallback, so the last IOException is rethrown. With
    /// the default 10 retries, the waits add up to 2 + 4 + … + 1024 = 2046 seconds before that
    /// happens.
    /// </summary>
    public static Policy<(bool Success, TResult Result)> FileIoExceptionRetryHandler<TResult>(string filePath,
        ILogger logger,
        EventId eventId,
        int retryCount = 10,
        TResult defaultResult = default)
    {
        // The onRetry callback runs before each wait, so the final failure, the one that is
        // rethrown, is not logged by this policy.
        return Policy<(bool Success, TResult Result)>.HandleInner<IOException>().WaitAndRetry(retryCount,
            GetRetryExponentialStrategy(),
            (exception, timeSpan, context) =>
            {
                logger.LogIOException(eventId, filePath,
                    exception.Exception as IOException);
            });
    }

    /// <summary>
    /// Maps retry number n to 2^n seconds: 1 gives 2 s and 5 gives 32 s. Growth is steep; from n =
    /// 40 the value passes TimeSpan.MaxValue and FromSeconds throws OverflowException.
    /// </summary>
    public static Func<int, TimeSpan> GetRetryExponentialStrategy()
    {
        return retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt));
    }

    /// <summary>
    /// These helpers are private extensions used only within this class; {File} is a
    /// structured-logging placeholder filled with the path.
    /// </summary>
    private static void LogInvalidPath(this ILogger logger, EventId eventId, string filePath)
    {
        logger.LogWarning(eventId, "Invalid file path name | File={File}", filePath);
    }

    private static void LogLongPath(this ILogger logger, EventId eventId, string filePath)
    {
        logger.LogWarning(eventId, "Path to long | File={File}", filePath);
    }

    /// <summary>
    /// Unlike the other file helpers, it passes the exception to the logger, so its type and stack
    /// trace are recorded.
    /// </summary>
    private static void LogIOException(this ILogger logger, EventId eventId, string filePath, IOException exception)
    {
        logger.LogWarning(eventId, exception, "Uknown IO exception | File={File}", filePath);
    }

    private static void LogDirectoryNotFound(this ILogger logger, EventId eventId, string filePath)
    {
        logger.LogWarning(eventId, "Directory not found | File={File}", filePath);
    }

    private static void LogFileNotFound(this ILogger logger, EventId eventId, string filePath)
    {
        logger.LogWarning(eventId, "File not found | File={File}", filePath);
    }

    private static void LogSecurityException(this ILogger logger, EventId eventId, string filePath)
    {
        logger.LogWarning(eventId, "File access security exception | File={File}", filePath);
    }

    private static void LogUnauthorizedAccess(this ILogger logger, EventId eventId, string filePath)
    {
        logger.LogWarning(eventId, "Unauthorized access to the file | File={File}", filePath);
    }

    private static void LogCryptographicException(this ILogger logger, EventId eventId, CryptographicException exception)
    {
        logger.LogWarning(eventId, exception, "Cryptographic exception ");
    }

    private static void LogSerializationException(this ILogger logger, EventId eventId)
    {
        logger.LogWarning(eventId, "Data serialization/deserialization error");
    }

    /// <summary>
    /// The network helpers log a fixed message only, without the exception object.
    /// </summary>
    private static void LogSocketException(this ILogger logger, EventId eventId)
    {
        logger.LogWarning(eventId, "SocketException: an error occurs while attempting to access a network socket.");
    }

    private static void LogWebException(this ILogger logger, EventId eventId)
    {
        logger.LogWarning(eventId,
            "WebException: an error occurs while accessing the internet or a remote server.");
    }

    private static void LogHttpRequestException(this ILogger logger, EventId eventId)
    {
        logger.LogWarning(eventId, "HttpRequestException: an error occurs while sending an HTTP request");
    }

    private static void LogTimeoutException(this ILogger logger, EventId eventId)
    {
        logger.LogWarning(eventId,
            "TimeoutException: the request to a server times out due to a lack of response");
    }

    private static void LogCommunicationException(this ILogger logger, EventId eventId)
    {
        logger.LogWarning(eventId,
            "CommunicationException: a failure in communication, such as a lost connection or a server that is not reachable");
    }

    private static void LogEndpointNotFoundException(this ILogger logger, EventId eventId)
    {
        logger.LogWarning(eventId,
            "EndpointNotFoundException: a server could not be found at the specified endpoint.");
    }

    private static void LogNetworkInformationException(this ILogger logger, EventId eventId)
    {
        logger.LogWarning(eventId,
            "NetworkInformationException: an error occurs while retrieving information about the network");
    }
}
