/*
 * Adds task continuations that route faults. ContinueOnException passes a faulted task's
 * AggregateException to a callback. WithSocketExceptionHandler logs each socket error and rethrows
 * the first other exception. HandleException turns a socket error code into a message and logs it.
 */
using System.Threading.Tasks;
using FennoNo.RogerClient.Application.Shared.Network.Extensions;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;

namespace FennoNo.RogerClient.Application.Shared.Events.Extensions;

public static class TaskExtensions
{
    public static Task ContinueOnException(this Task task, Action<Exception> onException)
    {
        // Cancelled and successful tasks have no Exception, so the callback runs only on faults;
        // the returned task is the continuation.
        return task.ContinueWith(t => { if (t.Exception != null) onException(t.Exception); });
    }
    public static Task WithSocketExceptionHandler(this Task task, ILogger logger, EventId eventId)
    {
        return task.ContinueWith(t =>
        {
            if (t.Exception != null)
            {
                // Flatten unwraps nested aggregates, so socket errors deep inside still reach the
                // handler.
                foreach (var ex in t.Exception.Flatten().InnerExceptions)
                {
                    if (ex is SocketException sEx)
                    {
                        sEx.HandleException(logger, eventId);
                    }
                    else
                    {
                        // Rethrows with the original stack trace, faulting the returned
                        // continuation; any inner exceptions after this one are then skipped.
                        ExceptionDispatchInfo.Throw(ex);
                    }
                }
            }
        });
    }

    public static void HandleException(this SocketException sex, ILogger logger, EventId eventId)
    {
        var message = sex.SocketErrorCode.ToHumanMessage();
        logger.LogError(eventId, $"Network socket error: '{message}'");
    }
}
