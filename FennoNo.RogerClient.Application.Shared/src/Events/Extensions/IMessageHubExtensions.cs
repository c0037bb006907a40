/*
 * Publishes an object whose type is known only at run time by binding the hub's generic Publish to
 * that type through reflection.
 */
using System;

namespace FennoNo.RogerClient.Application.Shared.Events.Extensions;

public static class IMessageHubExtensions
{
    public static void Publish(this Easy.MessageHub.IMessageHub messageHub, Type messageType, object message)
    {
        typeof(Easy.MessageHub.IMessageHub)
            .GetMethod("Publish")
            .MakeGenericMethod(messageType)
            .Invoke(messageHub, new[] { message });
    }
}
